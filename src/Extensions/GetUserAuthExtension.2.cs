/*
 * Resolves Front API credentials, or the current cashier, for the plugin. The constructor keeps
 * every user from GetUsers(false) whose public external data holds a pin entry, and FromBadge
 * searches only that list. FromCashier and FromUser instead go from this terminal's first point of
 * sale to its cash register and then to that register's session manager. Pins are stored as
 * Base64-encoded UTF-8 and decoded before AuthenticateByPin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Security;
using System.Text;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions {
    internal class GetUserAuthExtension {
        private readonly List<IUser> allConfiguredUsers;
        private const string badgeKey = "BADGE_NUMBER";
        private const string pinKey = "AUTH_HASH";

        public GetUserAuthExtension() {
            var enumeration = PluginContext.Operations.GetUsers(false);
            // This list is taken once, so users given a pin later are not seen until a new
            // instance is created.
            allConfiguredUsers = enumeration.Where(u => u.PublicExternalData.ContainsKey(pinKey)).ToList();
        }

        public ICredentials FromBadge(string badgeNumber) {
            // Badge numbers are compared with ==, so the match is exact and case-sensitive. The
            // first matching user wins, and no match gives null.
            var targetUser = allConfiguredUsers.FirstOrDefault(u =>
             u.PublicExternalData.ContainsKey(badgeKey) &&
                u.PublicExternalData[badgeKey] == badgeNumber);
            var pin = targetUser != null ? GetPinFromUser(targetUser) : null;
            return pin != null
                ? PluginContext.Operations.AuthenticateByPin(pin)
                : null;
        }

        public ICredentials FromCashier() {

            // A missing point of sale, register, session or manager returns null.
            var cashRegister = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;
            if (cashRegister == null) {
                return null;
            }

            var cashier = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister)?.ResponsibleManager;
            if (cashier == null) {
                return null;
            }

            // The manager is not looked up in the constructor's list, so a manager without a
            // stored pin yields null.
            var pin = GetPinFromUser(cashier);

            return pin != null
                ? PluginContext.Operations.AuthenticateByPin(pin)
                : null;
        }


        public IUser FromUser()
        {
            var cashRegister = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;
            if (cashRegister == null)
            {
                return null;
            }

            var cashier = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister)?.ResponsibleManager;

            if (cashier == null)
            {
                return null;
            }

            PluginContext.Operations.TryGetUserById(cashier.Id);

            return cashier;
        }

        private static string GetPinFromUser(IUser user) {
            if (user.PublicExternalData.TryGetValue(pinKey, out var base64Pin)) {
                // Malformed Base64 makes Convert.FromBase64String throw FormatException, which
                // reaches the caller.
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64Pin));
            }

            return null;
        }
    }
}
