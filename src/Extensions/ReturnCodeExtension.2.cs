/*
 * Returns the message of a ReturnCode value, read by reflection from the ReturnCodeAttribute on
 * the enum field that ToString names.
 */
using Resto.Front.Api.Spark130.FFD12.Plugin.Attributes;
using System;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class ReturnCodeExtension
    {
        public static string GetMessage(this ReturnCode code)
        {
            var memInfo = code.GetType().GetMember(code.ToString());
            if (memInfo != null && memInfo.Length > 0)
            {
                var attrs = memInfo[0].GetCustomAttributes(typeof(ReturnCodeAttribute), false);
                if (attrs != null && attrs.Length > 0)
                {
                    return ((ReturnCodeAttribute)attrs[0]).Message;
                }
            }

            // Reached for a value with no named field, such as an undefined number whose ToString
            // gives digits, and for a field without the attribute.
            throw new ArgumentException("Enum " + code.ToString() + " has no ReturnCodeAttribute defined");
        }
    }
}
