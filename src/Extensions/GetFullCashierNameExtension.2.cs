/*
 * Builds a cashier name that fits cashierLength from the user's last and first names. It falls
 * back to the login name when both names are blank or when anything fails.
 */
using Resto.Front.Api.Data.Security;
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class GetFullCashierNameExtension
    {
        public static string GetFullCashierName(Resto.Front.Api.Data.Security.IUser cashier, int cashierLength)
        {
            var fullCashierName = "";
            try
            {
                
                var userFullName = PluginContext.Operations.GetUserFullName(cashier);

                var lastName = "";
                var firstName = "";

                // Null name parts become empty strings, so the length arithmetic below never
                // touches null.
                if (userFullName.LastName != null)
                {
                    lastName = userFullName.LastName;
                }

                if (userFullName.FirstName != null)
                {
                    firstName = userFullName.FirstName;
                }

                if (lastName.Length <= 0 && firstName.Length <= 0)
                {
                    fullCashierName = cashier.Name;
                }
                else if (lastName.Length + firstName.Length + 1 <= cashierLength)
                {
                    // "Last First" with one space fits as is, e.g. 5 + 4 + 1 = 10 with a limit of
                    // 10.
                    fullCashierName = lastName + " " + firstName;
                }
                else if (lastName.Length + firstName.Length + 1 > cashierLength)
                {
                    // Last name, a space and an initial take cashierLength - 1 characters: with a
                    // limit of 10, a 7-letter last name plus "I" gives 9 characters.
                    if (lastName.Length == cashierLength - 3)
                    {
                        fullCashierName = lastName + " " + firstName.Substring(0, 1);
                    }
                    else if (lastName.Length > cashierLength - 3 && lastName.Length < cashierLength)
                    {
                        // A last name of cashierLength - 2 or cashierLength - 1 characters leaves
                        // no room for an initial, so it is used alone.
                        fullCashierName = lastName;
                    }
                    else
                    {
                        // The remaining cases cut "Last First" to exactly cashierLength, e.g. last
                        // 5 + first 6 (12 characters) with a limit of 10 keeps the first 10.
                        fullCashierName = (lastName + " " + firstName).Substring(0, cashierLength);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a Substring argument error, is logged, and the login
                // name is returned instead.
                LogException(ex);
                PluginContext.Log.Error("Error get full cashier name: " + fullCashierName);
                fullCashierName = cashier.Name;
                PluginContext.Log.Info("Using Cashier Login: " + fullCashierName);
            }
            return fullCashierName;
        }

        private static void LogException(Exception ex, [CallerMemberName] String methodName = null)
        {
            PluginContext.Log.Error(methodName + " fault", ex);
        }
    }
}
