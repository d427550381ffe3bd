/*
 * Drives FFD correction receipts through DoFfd11Correction and checks the commands sent between
 * SCorB and ECorB, the register's logged answers and the result. The tests cover an income
 * correction with marking, a contractor and contacts, and refund corrections printed or not by
 * order. They also cover a fractional marked item and a refused code that stops the correction.
 * Correction builds each task with a fixed document date and number and the given cash and card
 * sums, and MarkedBeforeItsItem checks the commands that carry the marked coffee.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrontHost;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Spark130.Tests
{
    public class CorrectionTests
    {
        private static Ffd11CorrectionTask Correction(Guid order, decimal cash, decimal card, params ChequeSale[] sales) => new Ffd11CorrectionTask
        {
            OrderId = order, DocumentDate = "2024-05-14", DocumentNumber = "12", Sales = sales.ToList(), CashPayment = cash,
            CardPayments = Register.Card(card)
        };

        private static ChequeSale MarkedCoffee(string code)
        {
            var coffee = Register.Coffee();
            coffee.Ffd12.MarkingCode = code;
            return coffee;
        }

        private static CashRegisterResult Correct(Register register, Ffd11CorrectionTask task)
            => register.Ffd.DoFfd11Correction(task, register.Cashier, new ViewManager(null));

        /// <summary>The marked coffee's code is checked, saved and attached with its state before its item.</summary>
        private static void MarkedBeforeItsItem(List<string> sent, string state)
        {
            // From the first AddItemMark, the next five lines must start in this order with the
            // mark, its check request, the save, the code in hex with its state p2110, and then
            // the coffee's AddItem.
            var at = sent.FindIndex(l => l.StartsWith("<AddItemMark>"));
            var steps = new[] { "<AddItemMark>", "<GetTestReqKM>", "<SaveItemMark", $"<AddItemMarkA><p2007><p2000>{MarkingTests.Hex(MarkingTests.Code)}</p2000><p2110>{state}</p2110>", "<AddItem><p1030>Капучино" };
            Assert.All(steps.Select((step, i) => (step, i)), s => Assert.StartsWith(s.step, sent[at + s.i]));
        }

        [Fact]
        public void AnIncomeCorrectionByOrderGoesToTheRegisterAndReturnsItsFiscalSign()
        {
            using (var register = new Register(new { PrintCorrectionReceiptSaleSetting = false, CorrectionAddress = "г. Тверь", CorrectionPlace = "Веранда" }, start: false))
            {
                // With this variable set before Start, taxation system 2 is accepted (p1055 2),
                // whereas ChequeTests expects it to be refused.
                Environment.SetEnvironmentVariable("SPARK_STUB_TAX_SYSTEMS", "5");
                register.Cash.Start();
                register.NewShift();
                // The cheese comes without FFD 1.2 data, and its agent without a phone.
                var cheese = Register.Cheese250();
                cheese.Ffd12 = null;
                cheese.Contractor = new ChequeSaleContractor { Name = "ООО Сыровар", TaxpayerId = "7700000002" };
                var task = Correction(Register.Cafe, 300m, 285m, MarkedCoffee(MarkingTests.Code), cheese);
                // With a reason set, SCorB carries p1173 1 and the document number as p1179; the
                // refund test, which sets no reason, expects p1173 0 and only the date.
                task.CorrectionReason = CorrectionReason.DueToDetectionOfossBySptin;
                task.TaxationSystem = 2;
                task.OfdPhoneNumber = "+79001234567";
                task.OfdEmail = "guest@example.com";
                task.AdditionalChequeAttribute = "12-A";
                var mark = register.Front.Log.Lines.Count;
                var result = Correct(register, task);
                var sent = register.SentSince(mark);

                Assert.Contains("<SetCashier p1021=\"Иванова Анна\" p1203=\"500100732259\" keep=\"0\" />", sent);
                // The registration holds address and place, so the settings' are not sent.
                Assert.Contains("<SCorB Print=\"0\"><p1054>1</p1054><p1055>2</p1055><p1173>1</p1173><p1174><p1179>12</p1179><p1178>2024-05-14</p1178></p1174></SCorB>", sent);
                // The income correction marks the code with state 1, while the refund test expects
                // 3.
                MarkedBeforeItsItem(sent, "1");
                Assert.Contains(sent, l => l.StartsWith("<AddItem><p1030>Сыр</p1030><p2108>11</p2108>") && l.Contains("<p1224><p1225>ООО Сыровар</p1225></p1224>"));
                // Phone, e-mail and the additional attribute 1192 each go in their own AddDR.
                Assert.Contains("<AddDR><p1008>+79001234567</p1008></AddDR>", sent);
                Assert.Contains("<AddDR><p1008>guest@example.com</p1008></AddDR>", sent);
                Assert.Contains("<AddDR><p1192>12-A</p1192></AddDR>", sent);
                // Cash 300 and card 285 close the correction; the prepayment, credit and
                // counter-provision sums are 0.
                Assert.Contains("<ECorB><p1031>30000</p1031><p1081>28500</p1081><p1215>0</p1215><p1216>0</p1216><p1217>0</p1217></ECorB>", sent);

                var answers = register.Front.Log.Lines.Skip(mark).ToList();
                // The fiscal sign in the ECorB answer is the DocumentSign returned, and the
                // counters show one income correction of 58500, that is 585.
                Assert.Contains(answers, l => l.Contains("<– [0] – <ECorB") && l.Contains($" FP=\"{result.DocumentSign}\""));
                Assert.Contains(answers, l => l.Contains("<CORR COUNT=\"1\"><INCOME COUNT=\"1\" TOTAL=\"58500\"/>"));
                // A correction leaves the sales count at zero.
                Assert.Equal(0, result.SalesCount);
            }
        }

        [Fact]
        public void ARefundCorrectionIsPrintedUnlessItsOrderOriginIsListedAndItsPrintIsOff()
        {
            using (var register = new Register(new { PrintCorrectionReceipt = false }))
            {
                register.NewShift();
                // With correction printing off, the Cafe order's refund goes out with Print 0 and
                // the Site order's with Print 1; both are refunds (p1054 2) of 360 in cash.
                foreach (var (order, print) in new[] { (Register.Cafe, "0"), (Register.Site, "1") })
                {
                    var task = Correction(order, 360m, 0m, MarkedCoffee(MarkingTests.Code));
                    task.IsRefund = true;
                    var mark = register.Front.Log.Lines.Count;
                    Assert.NotNull(Correct(register, task).DocumentSign);
                    var sent = register.SentSince(mark);
                    Assert.Contains($"<SCorB Print=\"{print}\"><p1054>2</p1054><p1055>0</p1055><p1173>0</p1173><p1174><p1178>2024-05-14</p1178></p1174></SCorB>", sent);
                    MarkedBeforeItsItem(sent, "3");
                    Assert.Contains("<ECorB><p1031>36000</p1031><p1081>0</p1081><p1215>0</p1215><p1216>0</p1216><p1217>0</p1217></ECorB>", sent);
                }

                // After both refunds the counters show two corrections, no income, and two refunds
                // totalling 2 × 36000 = 72000.
                Assert.Contains(register.Front.Log.Lines, l => l.Contains("<CORR COUNT=\"2\"><INCOME COUNT=\"0\" TOTAL=\"0\"/><REFUND COUNT=\"2\" TOTAL=\"72000\"/>"));
            }
        }

        [Fact]
        public void AFractionalMarkedPieceItemSendsItsFraction()
        {
            using (var register = new Register())
            {
                register.NewShift();
                var quarter = MarkedCoffee(MarkingTests.Code);
                quarter.Amount = 0.25m;
                quarter.Sum = 45m;
                // A quarter of a marked piece, 0.25 for 45, sends its fraction 1/4 as p1291 in
                // AddItemMark.
                quarter.Ffd12.IsFractionalAmount = true;
                quarter.Ffd12.AmountNumerator = 1;
                quarter.Ffd12.AmountDenominator = 4;
                var mark = register.Front.Log.Lines.Count;
                Correct(register, Correction(Register.Cafe, 45m, 0m, quarter));
                Assert.Contains(register.SentSince(mark), l => l.StartsWith("<AddItemMark>") && l.Contains("<p1291><p1293>1</p1293><p1294>4</p1294></p1291>"));
            }
        }

        [Fact]
        public void AMarkedItemTheRegisterRefusesStopsTheWholeCorrectionAndTheNextCancelsWhatIsLeft()
        {
            using (var register = new Register())
            {
                register.NewShift();
                var mark = register.Front.Log.Lines.Count;
                // The refused code belongs to the first item, so AddItemMarkA goes out, but no
                // AddItem for either item and no ECorB.
                var error = Assert.Throws<DeviceException>(() => Correct(register, Correction(Register.Cafe, 585m, 0m, MarkedCoffee("04600439931256ABC"), Register.Cheese250())));
                Assert.StartsWith("Ошибка оформления фиск. документа коррекции: ", error.Message);
                var sent = register.SentSince(mark);
                Assert.Contains(sent, l => l.StartsWith("<AddItemMarkA>"));
                Assert.DoesNotContain(sent, l => l.StartsWith("<AddItem>") || l.StartsWith("<ECorB>"));

                mark = register.Front.Log.Lines.Count;
                Correct(register, Correction(Register.Cafe, 225m, 0m, Register.Cheese250()));
                // The next correction first asks for the document state and cancels the open
                // document. The counters then show only this 225 income (22500), so the refused
                // correction was not counted.
                Assert.Equal(new[] { "<GetDocStat />", "<CancelFD />" }, register.SentSince(mark).Take(2));
                Assert.Contains(register.Front.Log.Lines.Skip(mark), l => l.Contains("<CORR COUNT=\"1\"><INCOME COUNT=\"1\" TOTAL=\"22500\"/>"));
            }
        }
    }
}
