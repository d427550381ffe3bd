/*
 * Checks the register's cash counters, its shift store and its drawer through the Register test
 * helper. Pay-ins and pay-outs are expected to move the cash but not the income. After a new
 * shift, the previous shift's rows are expected to be closed and the new shift's cash to start
 * from zero. An opened drawer is expected to read open once and then shut. Rows reads the shift
 * store straight from its SQLite file.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using FrontHost;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Spark130.FFD12.Plugin;
using Xunit;

namespace Spark130.Tests
{
    public class CashTests
    {
        /// <summary>
        /// Counts Orders rows in SparkOrders_001.db under the register's data folder. The where
        /// text is pasted into the SQL as given, so a caller passes a whole condition such as a
        /// shift number and a close flag.
        /// </summary>
        private static long Rows(Register register, string where)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(register.DataFolder, "SparkOrders_001.db")))
            {
                connection.Open();
                using (var command = new SQLiteCommand("SELECT COUNT(*) FROM Orders WHERE " + where, connection))
                {
                    return (long)command.ExecuteScalar();
                }
            }
        }

        [Fact]
        public void DepositsAndWithdrawalsOfTheShiftAreInTheExpectedCash()
        {
            using (var register = new Register())
            {
                register.NewShift();
                register.DoCheque(register.Cheque(Register.Cafe, 360m, 0m, Register.Coffee()));
                // The 360 cash sale already counts as cash, so the deposit gives 360 + 1000 = 1360
                // and the withdrawal 1360 - 300 = 1060, while income stays at the 360 of the sale.
                var afterIn = register.Cash.DoPayIn(new PayInTask { Sum = 1000m }, register.Cashier, new ViewManager(null));
                Assert.Equal(1360m, afterIn.CashSum);
                var afterOut = register.Cash.DoPayOut(new PayOutTask { Sum = 300m }, register.Cashier, new ViewManager(null));
                Assert.Equal(1060m, afterOut.CashSum);
                Assert.Equal(360m, afterOut.TotalIncomeSum);
                var status = register.Cash.GetCashRegisterStatus(new GetCashRegisterStatusTask { StatusFields = new List<CashRegisterStatusField> { CashRegisterStatusField.CashRegContainsCashSum } });
                // The status reports the same 1060 as a double, and two rows of the current shift
                // are still unclosed in the store.
                Assert.Equal(1060d, status.CashPaymentSum);
                Assert.Equal(2, Rows(register, $"ShiftNumber = {afterOut.Session} AND ShiftClose = 0"));
            }
        }

        [Fact]
        public void ZReportClosesTheShiftsRowsAndPrunesOldOnesSoTheNextShiftStartsFromItsOwn()
        {
            using (var register = new Register())
            {
                var first = register.NewShift();
                register.Cash.DoPayIn(new PayInTask { Sum = 500m }, register.Cashier, new ViewManager(null));
                // A row dated six days back is written straight into the store under the first
                // shift's number, next to the 500 deposit.
                PluginHelpers.SparkContext.InsertOrder(first.Session.Value, false, 70m, 0m, 70m, 0m, DateTime.UtcNow.AddDays(-6).ToUnixTime());

                var second = register.NewShift();
                // After the next shift opens, the first shift should keep one closed row and no
                // open one, and the new cash starts at 0 rather than 500, so a 200 deposit gives
                // 200.
                Assert.Equal(1, Rows(register, $"ShiftNumber = {first.Session} AND ShiftClose = 1"));
                Assert.Equal(0, Rows(register, $"ShiftNumber = {first.Session} AND ShiftClose = 0"));
                Assert.Equal(0m, second.CashSum);
                var deposit = register.Cash.DoPayIn(new PayInTask { Sum = 200m }, register.Cashier, new ViewManager(null));
                Assert.Equal(200m, deposit.CashSum);
            }
        }

        [Fact]
        public void DrawerOpensAndIsPushedShutAfterItIsSeenOpen()
        {
            using (var register = new Register())
            {
                register.Cash.OpenDrawer(register.Cashier, new ViewManager(null));
                // The first poll after opening reads open and the second reads shut.
                Assert.True(register.Cash.IsDrawerOpened());
                Assert.False(register.Cash.IsDrawerOpened());
            }
        }
    }
}
