/*
 * Gets credentials for plugin operations by authenticating the operation service with a fixed pin.
 * A failed authentication is logged as a warning and rethrown with its stack trace kept, so
 * callers still receive the AuthenticationException.
 */
using System;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions {
    internal static class AddOperationServiceExtensions {
        private const string Pin = "PLUGIN_USER_PIN";

        public static ICredentials GetCredentials(this IOperationService operationService) {
            if (operationService == null) {
                throw new ArgumentNullException("operationService");
            }

            try {
                return operationService.AuthenticateByPin(Pin);
            }
            catch (AuthenticationException) {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                throw;
            }
        }
    }
}
