/*
 * Drives receipts through the register and checks both the results and the commands it was sent,
 * which are read back with SentSince from the log line count noted before each receipt. The tests
 * cover a two-way paid sale and a refund, receipts that leave printing out, the marking steps
 * before a marked item, and the prompt after a print fault. They also cover rounding, discounts,
 * contacts and attribute 1084, and the refusal of cancellation receipts. Money in the sent
 * commands is in kopecks, so 300 goes out as 30000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Spark130.Tests
{
    public class ChequeTests
    {
        /// <summary>
        /// Asks only for the session status field; the tests then read the refund, sales and
        /// non-cash counters from the result.
        /// </summary>
        private static CashRegisterStatus Totals(Register register) => register.Cash.GetCashRegisterStatus(new GetCashRegisterStatusTask
        {
            StatusFields = new List<CashRegisterStatusField> { CashRegisterStatusField.SessionStatus }
        });

        [Fact]
        public void SaleOfTwoItemsPaidTwoWaysThenARefundAreCounted()
        {
            using (var register = new Register())
            {
                register.NewShift();
                var cheese = Register.Cheese250();
                cheese.Ffd12 = null; // the unit then comes from the product
                var mark = register.Front.Log.Lines.Count;
                var sale = register.DoCheque(register.Cheque(Register.Cafe, 300m, 285m, Register.Coffee(), cheese));
                var sent = register.SentSince(mark);
                // The receipt opens with the cashier's name and tax number, then an income receipt
                // (p1054 1) on taxation system 0 that is set to print.
                Assert.Contains(sent, l => l.Contains("<SetCashier p1021=\"Иванова Анна\" p1203=\"500100732259\""));
                Assert.Contains(sent, l => l.Contains("<SCh><p1054>1</p1054><p1055>0</p1055><Print>1</Print>"));
                // Coffee goes out at 18000, a unit price of 180, with VAT rate 1; the cheese gets
                // unit 11 from its product and VAT rate 2.
                Assert.Contains(sent, l => l.Contains("<AddItem") && l.Contains("Капучино") && l.Contains("<p1079>18000</p1079>") && l.Contains("<p1199>1</p1199>"));
                Assert.Contains(sent, l => l.Contains("<AddItem") && l.Contains("Сыр") && l.Contains("<p2108>11</p2108>") && l.Contains("<p1199>2</p1199>"));
                Assert.Contains(sent, l => l.Contains("<ECh") && l.Contains("<p1031>30000</p1031>") && l.Contains(">28500</p1081>"));
                Assert.Contains(sent, l => l.Contains("<FCh"));
                // Income counts both payments, 300 + 285 = 585, while cash counts only the 300;
                // the two items make a single sale.
                Assert.Equal(585m, sale.TotalIncomeSum);
                Assert.Equal(300m, sale.CashSum);
                Assert.Equal(1, sale.SalesCount);
                // The last external data written to the order holds the fiscal data as JSON:
                // fiscal drive, document number, fiscal sign and the time to the minute.
                Assert.Matches("^57: FiscalData = {\"FN\":\"\\d+\",\"FD\":\"\\d+\",\"FPD\":\"\\d+\",\"FiscalDateTime\":\"\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d\"}$", register.Front.Operations.ExternalData.Last());

                var refund = register.Cheque(Register.Site, 360m, 0m, Register.Coffee());
                refund.IsRefund = true;
                // A 360 cash refund takes income to 585 - 360 = 225 and cash to 300 - 360 = -60;
                // the counters then show one refund of 360, and card payments stay at 285.
                var after = register.DoCheque(refund);
                Assert.Equal(225m, after.TotalIncomeSum);
                Assert.Equal(-60m, after.CashSum);
                var status = Totals(register);
                Assert.Equal(1, status.RefundsCount);
                Assert.Equal(360d, status.RefundsSum);
                Assert.Equal(285d, status.NonCashPaymentsSum);
            }
        }

        [Fact]
        public void PrintingIsLeftOutForARefundOfAListedOriginAndForAnElectronicReceipt()
        {
            using (var register = new Register())
            {
                register.NewShift();
                register.DoCheque(register.Cheque(Register.Cafe, 720m, 0m, Register.Coffee(), Register.Coffee()));

                var listed = register.Cheque(Register.Cafe, 360m, 0m, Register.Coffee());
                listed.IsRefund = true;
                var electronic = register.Cheque(Register.Site, 360m, 0m, Register.Coffee());
                electronic.IsOfdElectronicChequeOnly = true;
                var unlisted = register.Cheque(Register.Site, 360m, 0m, Register.Coffee());
                unlisted.IsRefund = true;
                // A refund of the Cafe order and an electronic-only receipt are expected with
                // Print 0 and no FCh, while a refund of the Site order prints and ends with FCh,
                // so FCh goes out only for a printed receipt.
                foreach (var (task, printed) in new[] { (listed, false), (electronic, false), (unlisted, true) })
                {
                    var mark = register.Front.Log.Lines.Count;
                    register.DoCheque(task);
                    var sent = register.SentSince(mark);
                    Assert.Contains(sent, l => l.Contains($"<Print>{(printed ? 1 : 0)}</Print>"));
                    Assert.Equal(printed, sent.Any(l => l.Contains("<FCh")));
                }
            }
        }

        [Fact]
        public void MarkedItemGoesWithItsMarkingCommands()
        {
            using (var register = new Register())
            {
                register.NewShift();
                var milk = Register.Coffee();
                milk.Ffd12.MarkingCode = "0104600439931256215zZ7J4eG0n4Jy\u001d91EE06\u001d92dGVzdA==";
                var mark = register.Front.Log.Lines.Count;
                register.DoCheque(register.Cheque(Register.Cafe, 360m, 0m, milk));
                // Each command's name is the text after its '<' up to the first space or '>', so
                // the four names before AddItem give the order of the marking steps.
                var order = register.SentSince(mark).Select(l => l.Substring(1).Split(' ', '>')[0]).ToList();
                var item = order.IndexOf("AddItem");
                Assert.Equal(new[] { "AddItemMark", "GetTestReqKM", "SaveItemMark", "AddItemMarkA" }, order.Skip(item - 4).Take(4));
                // The register answered AddItemMarkA with RC 0, as logged by SparkService.
                Assert.Contains(register.Front.Log.Lines.Skip(mark), l => l.StartsWith("INFO SparkService: <– [0] – <AddItemMarkA RC=\"0\""));

                // A code with its own 2000 item keeps that item's value, whatever item follows.
                var tagged = Register.Coffee();
                tagged.Ffd12.MarkingCode = "PLAIN###2000:" + MarkingTests.Code + "|||2108:0";
                mark = register.Front.Log.Lines.Count;
                register.DoCheque(register.Cheque(Register.Cafe, 360m, 0m, tagged));
                Assert.Contains(register.SentSince(mark), l => l.StartsWith($"<AddItemMarkA><p2007><p2000>{MarkingTests.Hex(MarkingTests.Code)}</p2000>"));

                // A code the register refuses stops the receipt before its item; the next cancels what is left.
                var refused = Register.Coffee();
                refused.Ffd12.MarkingCode = "04600439931256ABC";
                mark = register.Front.Log.Lines.Count;
                var error = Assert.Throws<DeviceException>(() => register.DoCheque(register.Cheque(Register.Cafe, 360m, 0m, refused)));
                Assert.StartsWith("Ошибка оформления фиск. документа: ", error.Message);
                Assert.DoesNotContain(register.SentSince(mark), l => l.StartsWith("<AddItem>"));
                mark = register.Front.Log.Lines.Count;
                // The refused receipt adds nothing, so the three accepted 360 receipts make income
                // 1080.
                Assert.Equal(1080m, register.DoCheque(register.Cheque(Register.Cafe, 360m, 0m, Register.Coffee())).TotalIncomeSum);
                Assert.Contains("<CancelFD />", register.SentSince(mark));
            }
        }

        [Fact]
        public void PrintErrorAsksToPrintAgain()
        {
            using (var register = new Register(start: false))
            {
                register.Cash.Start();
                register.NewShift();
                Environment.SetEnvironmentVariable("SPARK_STUB_PRINT_FAULTS", "2");
                // The second Start comes after the variable is set, so the receipts below run with
                // two print faults.
                register.Cash.Start();

                // No: the stored document is reported unprinted.
                var view = new FrontHost.ViewManager(new[] { false });
                var declined = register.Cash.DoCheque(register.Cheque(Register.Cafe, 360m, 0m, Register.Coffee()), view, null, register.Front.Operations);
                Assert.False(declined.Success);
                Assert.Contains("оформлен и сохранен в ФН", declined.Message);
                Assert.Single(view.Shown);

                // Yes: printed again, now by Print, until the fault has passed.
                view = new FrontHost.ViewManager(new[] { true, true });
                var mark = register.Front.Log.Lines.Count;
                var printed = register.Cash.DoCheque(register.Cheque(Register.Cafe, 360m, 0m, Register.Coffee()), view, null, register.Front.Operations);
                Assert.True(printed.Success);
                // Two Yes answers are scripted but only one prompt is shown, so a single reprint
                // by Print gets through.
                Assert.Single(view.Shown);
                Assert.Contains(register.SentSince(mark), l => l.Contains("<Print"));
            }
        }

        [Fact]
        public void RoundingDiscountsContactsAnd1084ReachTheRegister()
        {
            // Settings for this register: attribute 1084 on, discounts printed per item, increases
            // printed on the total, and no table number.
            using (var register = new Register(new { Use1084 = true, PrintDiscount = "Unit", PrintIncrease = "Total", PrintTableNumber = false }))
            {
                register.NewShift();
                var coffee = Register.Coffee();
                // Coffee at 360 less a 10 discount is 350, sent as unit price 17500, which is half
                // of 350. Cheese at 225 plus a 0.40 increase is 225.40, sent as 90160 because
                // 225.40 / 0.25 = 901.60.
                coffee.DiscountSum = 10m;
                coffee.Sum = 350m;
                var cheese = Register.Cheese250();
                cheese.IncreaseSum = 0.40m;
                cheese.Sum = 225.40m;
                cheese.Contractor = new ChequeSaleContractor { Name = "ООО Сыровар", TaxpayerId = "7700000002" };
                var task = register.Cheque(Register.Cafe, 575m, 0m, coffee, cheese);
                // A rounding of 0.40 turns on Round 1 for this receipt and goes out as 40 in ECh,
                // so income is 350 + 225.40 - 0.40 = 575.
                task.RoundSum = 0.40m;
                task.OfdPhoneNumber = "+79001234567";
                var mark = register.Front.Log.Lines.Count;
                var result = register.DoCheque(task);
                var sent = string.Join("\n", register.SentSince(mark));
                Assert.Contains("<Setup><Round>1</Round></Setup>", sent);
                Assert.Contains("<p1079>17500</p1079>", sent);
                Assert.Contains("<p1079>90160</p1079>", sent);
                // The unit discount prints right under its item, and the total increase prints
                // just before ECh.
                Assert.Matches("Капучино[^\\n]*\n[^\\n]*<Str>Скидка 10</Str>", sent);
                Assert.Matches("<Str>Надбавка 0[.,]40</Str>[^\\n]*\n[^\\n]*<ECh F=\"0\" D=\"40\">", sent);
                Assert.Contains("<p1008>+79001234567</p1008>", sent);
                // The contractor's name goes out as supplier data p1224, and the phone as p1008.
                Assert.Contains("<p1224><p1225>ООО Сыровар</p1225></p1224>", sent);
                Assert.Contains("<p1084><p1085>#57@1/2</p1085><p1086>#D13@101/205</p1086></p1084>", sent);
                Assert.Equal(575m, result.TotalIncomeSum);

                mark = register.Front.Log.Lines.Count;
                register.DoCheque(register.Cheque(Register.Cafe, 360m, 0m, Register.Coffee()));
                // Round goes back to 0 on the next receipt without rounding.
                Assert.Contains(register.SentSince(mark), l => l.Contains("<Setup><Round>0</Round></Setup>"));

                var unregistered = register.Cheque(Register.Cafe, 360m, 0m, Register.Coffee());
                // Taxation system 2 is refused here, while CorrectionTests gets it accepted by
                // setting SPARK_STUB_TAX_SYSTEMS before Start.
                unregistered.TaxationSystem = 2;
                var error = Assert.Throws<DeviceException>(() => register.DoCheque(unregistered));
                Assert.Contains("Выбранная СНО не зарегистрирована в ККТ", error.Message);
            }
        }

        [Fact]
        public void CancellationIsRefused()
        {
            using (var register = new Register())
            {
                register.NewShift();
                var task = register.Cheque(Register.Cafe, 360m, 0m, Register.Coffee());
                task.IsCancellation = true;
                var error = Assert.Throws<DeviceException>(() => register.DoCheque(task));
                Assert.Equal("Чек аннулирования не поддерживается", error.Message);
                // The refused cancellation leaves the sales count at zero.
                Assert.Equal(0, Totals(register).SalesCount);
            }
        }
    }
}
