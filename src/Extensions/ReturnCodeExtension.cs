/*
 * Reads the message attached to a ReturnCode value through ReturnCodeAttribute. It uses reflection
 * to find the enum member named by the value and throws ArgumentException when that member carries
 * no such attribute.
 */
using System;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class ReturnCodeExtension
    {
        public static string GetMessage(this ReturnCode code)
        {
            // A value that is not a declared member, such as a cast number, has a ToString of
            // digits only. GetMember then finds nothing and the method throws.
            var memberInfo = code.GetType().GetMember(code.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                var attrs = memberInfo[0]
                    .GetCustomAttributes(typeof(Spark130.FFD12.Plugin.Attributes.ReturnCodeAttribute), false);
                if (attrs != null && attrs.Length > 0)
                {
                    return ((Spark130.FFD12.Plugin.Attributes.ReturnCodeAttribute)attrs[0]).Message;
                }
            }
            throw new ArgumentException($"Enum {code} has no {nameof(Spark130.FFD12.Plugin.Attributes.ReturnCodeAttribute)} defined");
        }
    }
}
