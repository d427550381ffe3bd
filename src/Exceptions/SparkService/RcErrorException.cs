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
        public RcErrorException(CommandResultBase command, string response) : base(command, response)
        {
        }

        public RcErrorException(string message, CommandResultBase command, string response) : base(message, command,
            response)
        {
        }

        protected RcErrorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
