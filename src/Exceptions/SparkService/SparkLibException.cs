/*
 * Base for the library's message-only errors. CommonException and its subclasses derive from
 * Exception directly, so catching SparkLibException does not catch them.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class SparkLibException : Exception
    {
        public SparkLibException()
        {
        }

        public SparkLibException(string message) : base(message)
        {
        }

        protected SparkLibException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
