/*
 * Tests shift handling and register queries: opening a shift, X and Z reports, paper and cover
 * warnings from GetCashRegisterData, status that fills only the fields asked for, and the bill
 * cheque. Each test compares the commands logged after a mark with the expected XML. Session
 * numbers are also checked across calls. An open gives the closed shift's number plus one, while a
 * repeated open or Z report keeps the same number and sends no open or close. Paper and cover
 * conditions are set through SPARK_STUB_ variables before Start and cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrontHost;
using Resto.Front.Api.Data.Device.Tasks;
using Xunit;

namespace Spark130.Tests
{
    public class ShiftTests
    {
        [Fact]
        public void OpenSessionOpensAShiftWithTheCashierAndLeavesAnOpenOneAlone()
        {
            using (var register = new Register())
            {
                // Closing first makes the next open a new shift, whatever state the register
                // started in. closed.Session is the number that the opened shift must exceed by
                // one.
                var closed = register.Cash.DoZReport(null, new ZReportTask(), register.Cashier, new ViewManager(null));
                var mark = register.Front.Log.Lines.Count;
                var opened = register.Cash.DoOpenSession(new OpenSessionTask(), register.Cashier, new ViewManager(null));
                var sent = register.SentSince(mark);
                // SetCashier carries the full name, last name first, in p1021 and the taxpayer id
                // in p1203. OpenShift is sent with Print 1.
                Assert.Contains(sent, l => l.Contains("<SetCashier p1021=\"Иванова Анна\" p1203=\"500100732259\""));
                Assert.Contains(sent, l => l.Contains("<OpenShift Print=\"1\""));
                Assert.Equal(closed.Session + 1, opened.Session);
                Assert.Equal(0m, opened.TotalIncomeSum);

                mark = register.Front.Log.Lines.Count;
                // A second open on an open shift sends neither SetCashier nor OpenShift and
                // returns the same session number.
                var again = register.Cash.DoOpenSession(new OpenSessionTask(), register.Cashier, new ViewManager(null));
                Assert.DoesNotContain(register.SentSince(mark), l => l.Contains("<OpenShift") || l.Contains("<SetCashier"));
                Assert.Equal(opened.Session, again.Session);
            }
        }

        [Fact]
        public void XReportPrintsTheShiftReportForTheCashierOrTheAdministrator()
        {
            // With PrintFullCashierName false, the user's short Name is sent. A null user is sent
            // as the administrator.
            using (var register = new Register(new { PrintFullCashierName = false }))
            {
                register.NewShift();
                var mark = register.Front.Log.Lines.Count;
                var result = register.Cash.DoXReport(new XReportTask(), null, new ViewManager(null));
                var sent = register.SentSince(mark);
                Assert.Contains(sent, l => l.Contains("<SetCashier p1021=\"Администратор\""));
                // GetShStat with Mod 1 and Print 1 prints the shift report. SentSince keeps it
                // even though it starts with Get; only the Print helper in PrintTests drops such
                // commands.
                Assert.Contains(sent, l => l.Contains("<GetShStat Mod=\"1\" Print=\"1\""));
                Assert.NotNull(result.Session);

                mark = register.Front.Log.Lines.Count;
                register.Cash.DoXReport(new XReportTask(), register.Cashier, new ViewManager(null));
                Assert.Contains(register.SentSince(mark), l => l.Contains("<SetCashier p1021=\"ivanova\""));
            }
        }

        [Fact]
        public void ZReportClosesAnOpenShiftAndOnAClosedOneSendsNoClose()
        {
            using (var register = new Register())
            {
                var opened = register.NewShift();
                var mark = register.Front.Log.Lines.Count;
                register.Cash.DoZReport(null, new ZReportTask(), register.Cashier, new ViewManager(null));
                // The Z report sends CloseShift with Print 0. The status then shows session status
                // 0 and keeps the closed shift's number.
                Assert.Contains(register.SentSince(mark), l => l.Contains("<CloseShift") && l.Contains("Print=\"0\""));
                var status = register.Cash.GetCashRegisterStatus(new GetCashRegisterStatusTask { StatusFields = new List<CashRegisterStatusField> { CashRegisterStatusField.SessionStatus } });
                Assert.Equal(0, status.SessionStatus);
                Assert.Equal(opened.Session, status.SessionNumber);

                mark = register.Front.Log.Lines.Count;
                // A Z report on a closed shift sends no CloseShift and returns the number of the
                // shift already closed.
                var again = register.Cash.DoZReport(null, new ZReportTask(), register.Cashier, new ViewManager(null));
                Assert.DoesNotContain(register.SentSince(mark), l => l.Contains("<CloseShift"));
                Assert.Equal(opened.Session, again.Session);
            }
        }

        [Fact]
        public void CashRegisterDataWarnsOfPaperAndCoverWhenTheirErrorsAreIgnored()
        {
            // Both Ignore settings are on, so under each condition Start does not throw. The
            // condition then shows up as a message in Front.Operations.Messages, prefixed with the
            // register's name and cash number 3.
            using (var register = new Register(new { IgnorePaperSensorError = true, IgnoreCoverOpenError = true }, start: false))
            {
                var cases = new[]
                {
                    ("SPARK_STUB_PAPER_NEAR_END", "1", "На Кассе N: '3' заканчивается бумага"),
                    ("SPARK_STUB_PAPER", "0", "На Кассе N: '3' нет бумаги"),
                    ("SPARK_STUB_COVER", "1", "На Кассе N: '3' открыта крышка")
                };
                // Each case sets one variable, restarts, reads the data and expects its message as
                // the latest one. Only the near-end case sets NeedChangeRoll. The variable is
                // cleared before the next case, so conditions do not stack.
                foreach (var (variable, value, message) in cases)
                {
                    Environment.SetEnvironmentVariable(variable, value);
                    register.Cash.Start();
                    var data = register.Cash.GetCashRegisterData();
                    Assert.Equal("СПАРК-130-Ф (ФФД 1.2): " + message, register.Front.Operations.Messages.Last());
                    Assert.Equal(variable == "SPARK_STUB_PAPER_NEAR_END", data.NeedChangeRoll);
                    Environment.SetEnvironmentVariable(variable, null);
                }

                // With no condition set, reading the data adds no message. The clock date must be
                // today, and the fiscal storage number must be filled.
                register.Cash.Start();
                var count = register.Front.Operations.Messages.Count;
                var clear = register.Cash.GetCashRegisterData();
                Assert.Equal(count, register.Front.Operations.Messages.Count);
                Assert.Equal(DateTime.Now.Date, DateTime.Parse(clear.RegisterDateTime).Date);
                Assert.NotEmpty(clear.FiscalStorageNumber);
            }
        }

        [Fact]
        public void StatusFillsTheFieldsAskedForAndNoOthers()
        {
            using (var register = new Register())
            {
                var opened = register.NewShift();
                // Eight fields are asked for, and the assertions below cover more properties than
                // fields named. RegisterDateTime and FnResponseCode, which are not asked for, must
                // stay null.
                var status = register.Cash.GetCashRegisterStatus(new GetCashRegisterStatusTask
                {
                    StatusFields = new List<CashRegisterStatusField>
                    {
                        CashRegisterStatusField.SessionStatus, CashRegisterStatusField.KktRegNumber,
                        CashRegisterStatusField.FiscalStorage, CashRegisterStatusField.Ffd105LastDocumentNumber,
                        CashRegisterStatusField.OfdBufferedDocumentsCount, CashRegisterStatusField.CashRegisterErrorCode,
                        CashRegisterStatusField.PreviousSessionDocsCountAndSumTotal, CashRegisterStatusField.AnnulmentChequesCount
                    }
                });
                Assert.Equal(1, status.SessionStatus);
                Assert.Equal(opened.Session, status.SessionNumber);
                Assert.Equal(0, status.SalesCount);
                Assert.NotEmpty(status.RegistrationNumber);
                Assert.Equal(opened.SerialNumber, status.SerialNumber);
                Assert.True(status.FiscalStorage);
                Assert.True(status.OfdDocumentNumber > 0);
                Assert.NotNull(status.OfdBufferedDocuments);
                Assert.Equal(0, status.ErrorCode);
                Assert.NotNull(status.SalesSumTotal);
                Assert.Equal(0, status.CancelCount);
                Assert.Null(status.RegisterDateTime);
                Assert.Null(status.FnResponseCode);

                // Asking only for the clock fills RegisterDateTime and leaves the session status
                // and serial number null.
                var clock = register.Cash.GetCashRegisterStatus(new GetCashRegisterStatusTask { StatusFields = new List<CashRegisterStatusField> { CashRegisterStatusField.CashRegisterDateTime } });
                Assert.Equal(DateTime.Now.Date, clock.RegisterDateTime.Value.Date);
                Assert.Null(clock.SessionStatus);
                Assert.Null(clock.SerialNumber);
            }
        }

        [Fact]
        public void BillChequeLogsTheBillAndReturnsTheData()
        {
            using (var register = new Register())
            {
                var opened = register.NewShift();
                // The bill cheque is only logged, with the task written by its type name, and the
                // result reports the currently open session.
                var result = register.Cash.DoBillCheque(new BillTask(), new ViewManager(null));
                Assert.Contains(register.Front.Log.Lines, l => l.Contains("Method DoBillCheque – Bill: Resto.Front.Api.Data.Device.Tasks.BillTask"));
                Assert.Equal(opened.Session, result.Session);
            }
        }
    }
}
