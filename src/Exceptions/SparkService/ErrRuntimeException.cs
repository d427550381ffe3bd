/*
 * Exception for a failure while a command runs. It carries a fixed default message and no return
 * codes; the other constructor only supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class ErrRuntimeException : SparkLibException
    {
        public ErrRuntimeException()
            : base("SparkLib: ошибка при выполнении команды.")
        {
        }

        protected ErrRuntimeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
