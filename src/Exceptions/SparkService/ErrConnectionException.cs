/*
 * Exception for a failed connection to the register. The default constructor uses a fixed message
 * naming the device, and a second constructor takes custom text.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class ErrConnectionException : SparkLibException
    {
        public ErrConnectionException()
            : base("SparkLib: ошибка подключения к СПАРК-130-Ф.")
        {
        }

        public ErrConnectionException(string message) : base(message)
        {
        }

        protected ErrConnectionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
