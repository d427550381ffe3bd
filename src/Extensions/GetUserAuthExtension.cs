/*
 * Finds front-office users who have an encoded PIN in their public external data and signs in as
 * one of them. The user is picked either by badge number or as the responsible manager of the cafe
 * session on the first point of sale's cash register. The candidate list for badge lookups is read
 * once, in the constructor. The session-based methods ask the API each time they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal class GetUserAuthExtension
    {
        /// <summary>
        /// Only users that carry AUTH_HASH, captured when the object is built; users added or
        /// changed later are not seen by FromBadge.
        /// </summary>
        private readonly List<IUser> allConfiguredUsers;

        private const string badgeKey = "BADGE_NUMBER";

        private const string pinKey = "AUTH_HASH";

        public GetUserAuthExtension()
        {
            allConfiguredUsers = PluginContext.Operations
                .GetUsers()
                .Where(u => u.PublicExternalData.ContainsKey(pinKey))
                .ToList();
        }

        /// <summary>
        /// Matches the badge number by exact string equality and authenticates with the decoded
        /// PIN. It returns null when no PIN is found.
        /// </summary>
        public ICredentials FromBadge(string badgeNumber)
        {
            var pin = GetPinFromUser(allConfiguredUsers
                .FirstOrDefault(u => u.PublicExternalData.ContainsKey(badgeKey) && u.PublicExternalData[badgeKey] == badgeNumber));

            if (pin != null)
            {
                return PluginContext.Operations.AuthenticateByPin(pin);
            }

            return null;
        }

        /// <summary>
        /// Uses only the first point of sale of the host terminal. It returns null when there is no
        /// cash register or no open session with a responsible manager, or when that manager has no
        /// stored PIN.
        /// </summary>
        public ICredentials FromCashier()
        {
            var cashRegisterInfo = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;

            if (cashRegisterInfo == null)
            {
                return null;
            }

            var user = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegisterInfo)?.ResponsibleManager;

            if (user == null)
            {
                return null;
            }

            var pin = GetPinFromUser(user);

            if (pin != null)
            {
                return PluginContext.Operations.AuthenticateByPin(pin);
            }

            return null;
        }

        /// <summary>
        /// Same lookup as FromCashier, but it returns the responsible manager as a user instead of
        /// authenticating.
        /// </summary>
        public IUser FromUser()
        {
            var cashRegisterInfo = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;

            if (cashRegisterInfo == null)
            {
                return null;
            }

            var user = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegisterInfo)?.ResponsibleManager;
            if (user == null)
            {
                return null;
            }
            PluginContext.Operations.TryGetUserById(user.Id);

            return user;
        }

        /// <summary>
        /// AUTH_HASH holds the PIN as base64 of its UTF-8 bytes. Malformed base64 makes
        /// Convert.FromBase64String throw FormatException.
        /// </summary>
        private static string GetPinFromUser(IUser user)
        {
            if (user != null && user.PublicExternalData.TryGetValue(pinKey, out var base64Pin))
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64Pin));
            }

            return null;
        }
    }
}
