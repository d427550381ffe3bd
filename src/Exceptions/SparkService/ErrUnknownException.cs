/*
 * Exception for an error the library cannot classify, with the fixed message "ERR_UNKNOWN" and no
 * return codes.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class ErrUnknownException : SparkLibException
    {
        public ErrUnknownException()
            : base("ERR_UNKNOWN")
        {
        }

        protected ErrUnknownException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
