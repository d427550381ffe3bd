/*
 * Base exception for failed device commands. It carries the return code, the register and storage
 * codes, the tag, the parameter and the raw response text, and ToString prints them all.
 * Constructors that take a CommandResultBase copy every code from it; the others set only Rc and
 * Response.
 */
using System;
using System.Runtime.Serialization;
using Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService
{
    [Serializable]
    public class CommonException : Exception
    {
        /// <summary>
        /// No message is passed to the base, so Message is the default text of Exception.
        /// </summary>
        public CommonException(int rc, string response)
        {
            Rc = rc;
            Response = response;
        }

        public CommonException(CommandResultBase result, string response)
        {
            Response = response;
            Rc = result.Rc;
            // The storage code is taken from the result's hex-string form, so it is kept as a
            // string while Kktrc stays an int.
            Fnrc = result.FnrcHex;
            Kktrc = result.Kktrc;
            Tag = result.Tag;
            Parameter = result.Parameter;
        }

        public CommonException(string message, CommandResultBase result, string response) : base(message)
        {
            Response = response;
            Rc = result.Rc;
            Fnrc = result.FnrcHex;
            Kktrc = result.Kktrc;
            Tag = result.Tag;
            Parameter = result.Parameter;
        }

        public CommonException(string message, int rc, string response) : base(message)
        {
            Rc = rc;
            Response = response;
        }

        public CommonException(string message, Exception innerException, int rc, string response) : base(message,
            innerException)
        {
            Rc = rc;
            Response = response;
        }

        /// <summary>
        /// Restores only the state Exception itself serialised. The properties below are not read
        /// here, so a deserialised instance has them at their default values.
        /// </summary>
        protected CommonException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public int Rc { get; set; }

        public int Kktrc { get; set; }

        public string Fnrc { get; set; }

        public string Tag { get; set; }

        public string Parameter { get; set; }

        public string Response { get; set; }

        /// <summary>
        /// Example output starts "RC:[3], KKTRC:[0], FNRC:[], TAG:[], PARAMETER:[]", then the
        /// response on its own line, then the standard exception text.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                       "RC:[{0}], KKTRC:[{1}], FNRC:[{2}], TAG:[{3}], PARAMETER:[{4}]",
                       Rc,
                       Kktrc,
                       Fnrc,
                       Tag,
                       Parameter)
                   + Environment.NewLine + $"Response:[{Response}]" + Environment.NewLine + base.ToString();
        }
    }
}
