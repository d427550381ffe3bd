/*
 * Exception for a call made before the driver is initialised. It carries a fixed message and no
 * return codes.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class ErrWaitingInitException : SparkLibException
    {
        public ErrWaitingInitException()
            : base("SparkLib: драйвер не инициализирован.")
        {
        }

        protected ErrWaitingInitException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
