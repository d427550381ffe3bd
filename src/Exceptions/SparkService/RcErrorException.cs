/*
 * CommonException raised from a command result and the raw response when the command's own return
 * code signals failure. Catching CommonException also catches it.
 */
using System;
using System.Runtime.Serialization;
using Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class RcErrorException : CommonException
    {
        public RcErrorException(CommandResultBase result, string response) : base(result, response)
        {
        }

        public RcErrorException(string message, CommandResultBase result, string response) : base(message, result,
            response)
        {
        }

        protected RcErrorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
