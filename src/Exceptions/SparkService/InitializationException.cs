/*
 * CommonException with the fixed message "Initialization exception." that carries the return code
 * and raw response. The register code, storage code, tag and parameter stay at their defaults,
 * because no command result is given.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class InitializationException : CommonException
    {
        public InitializationException(int rc, string response)
            : base("Initialization exception.", rc, response)
        {
        }

        protected InitializationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
