/*
 * Builds a cashier name from the user's last and first names that fits a register field of
 * cashierLength characters. It falls back to the login name when both parts are empty or when any
 * step throws.
 */
using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Users;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class GetFullCashierNameExtension
    {
        /// <summary>
        /// Called as cashier.GetFullCashierName(); the length defaults to the 64 characters of the
        /// cashier tag 1021.
        /// </summary>
        public static string GetFullCashierName(
            this IUser cashier,
            int cashierLength = 64
            )
        {
            string fullCashierName = "";
            try
            {
                UserFullName cashierFullName = PluginContext.Operations.GetUserFullName(cashier);

                string firstName = "";
                string lastName = "";

                // A null name part becomes an empty string, so the length arithmetic below never
                // sees null.
                if (cashierFullName.LastName != null) lastName = cashierFullName.LastName;
                if (cashierFullName.FirstName != null) firstName = cashierFullName.FirstName;

                if (lastName.Length > 0 || firstName.Length > 0)
                {
                    // The full "last first" form is used when it fits, the separating space
                    // included. Example: cashierLength 20, last name of 6 chars and first name of
                    // 4: 6+4+1=11 ≤ 20, giving an 11-char result.
                    if (lastName.Length + firstName.Length + 1 <= cashierLength)
                    {
                        fullCashierName = lastName + " " + firstName;
                    }
                    else if (lastName.Length + firstName.Length + 1 > cashierLength)
                    {
                        // A last name of exactly cashierLength-3 chars leaves room for a space and
                        // a first initial. Example: cashierLength 10, last name of 7 chars gives
                        // 7+1+1=9 chars.
                        if (lastName.Length == (cashierLength - 3))
                        {
                            fullCashierName = lastName + " " + firstName.Substring(0, 1);
                        }
                        else if ((lastName.Length > (cashierLength - 3)) && (lastName.Length < cashierLength))
                        {
                            fullCashierName = lastName;
                        }
                        else
                        {
                            // Otherwise the result is the first cashierLength-1 characters of the
                            // "last first" form, for example 9 chars when cashierLength is 10.
                            fullCashierName = (lastName + " " + firstName).Substring(0, cashierLength - 1);
                        }
                    }
                }
                else
                {
                    fullCashierName = cashier.Name;
                }
            }
            catch (Exception error)
            {
                LogException(error);
                PluginContext.Log.Error("Error get full cashier name: " + fullCashierName);
                fullCashierName = cashier.Name;
                PluginContext.Log.Info("Using Cashier Login: " + fullCashierName);
            }

            return fullCashierName;
        }

        private static void LogException(Exception ex, [CallerMemberName] string methodName = null)
        {
            PluginContext.Log.Error($"{methodName} fault", ex);
        }
    }
}
