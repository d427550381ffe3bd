/*
 * CommonException raised from a command result and the raw response when the register reports an
 * error code. Catching CommonException also catches it, and the result's codes are copied by the
 * base constructors.
 */
using System;
using System.Runtime.Serialization;
using Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class KktRcErrorException : CommonException
    {
        public KktRcErrorException(CommandResultBase result, string response) : base(result, response)
        {
        }

        public KktRcErrorException(string message, CommandResultBase result, string response) : base(message, result,
            response)
        {
        }

        protected KktRcErrorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
