/*
 * Custom attribute that carries a text message, set once by its constructor and read through
 * Message.
 */
using System;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Attributes
{
    internal class ReturnCodeAttribute : Attribute
    {
        public string Message { get; }

        public ReturnCodeAttribute(string message)
        {
            Message = message;
        }
    }
}
