/*
 * Signs the plugin into the front-office API with a fixed PIN and returns the resulting
 * credentials. If authentication fails, it logs a hint and lets the exception reach the caller.
 */
using System;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class AddOperationServiceExtensions
    {
        /// <summary>
        /// The PIN passed to AuthenticateByPin; it has to match the plugin user set up in the front
        /// office.
        /// </summary>
        private const string Pin = "<plugin-user-pin>";

        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            try
            {
                return operationService.AuthenticateByPin(Pin);
            }
            catch (AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                // A bare throw keeps the original stack trace; callers have to handle
                // AuthenticationException themselves.
                throw;
            }
        }
    }
}
