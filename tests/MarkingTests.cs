/*
 * Tests marking-code checks through IFfdCashRegister.CheckFfd12Marking. Each test reads the fields
 * of the result and the XML commands logged as sent. Check writes the code into the sale's Ffd12
 * data and passes the sale in a task, together with the fixture's cashier. A valid code is
 * expected to send TestMark and then GetTestReqKM. A malformed or empty code stops after TestMark
 * with a local error. The fractional and weighed cases show how p2003, the quantity p1023, the
 * fraction block p1291 and the unit p2108 are written.
 */
using System.Linq;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Xunit;

namespace Spark130.Tests
{
    public class MarkingTests
    {
        /// <summary>A valid code: GTIN and serial, then the 91 and 92 groups, split by GS.</summary>
        public const string Code = "0104600439931256215ABCDEFGHIJKL\u001d91EE07\u001d92abcdefghij";

        /// <summary>The code's bytes in hex, as tag 2000 carries them.</summary>
        public static string Hex(string code) => string.Concat(code.Select(c => ((int)c).ToString("X2")));

        /// <summary>
        /// This changes the sale passed in. Each call gets a fresh sale from Register.Coffee or
        /// Cheese250, so no code carries over between checks.
        /// </summary>
        private static CheckFfd12MarkingResult Check(Register register, ChequeSale sale, string code)
        {
            sale.Ffd12.MarkingCode = code;
            return register.Ffd.CheckFfd12Marking(new CheckFfd12MarkingTask { ChequeSale = sale }, register.Cashier);
        }

        [Fact]
        public void AValidCodeIsTestedThenRequestedAndTheAnswersFillTheResult()
        {
            using (var register = new Register())
            {
                var mark = register.Front.Log.Lines.Count;
                var result = Check(register, Register.Coffee(), Code);
                var sent = register.SentSince(mark);
                // Exactly two commands go out. TestMark carries the code as hex in p2000, with
                // p2003 set to 1 and quantity p1023 set to 2 for the two cups. GetTestReqKM then
                // repeats p2003 and the quantity.
                Assert.Equal(2, sent.Count);
                Assert.Contains("<TestMark><p2000>" + Hex(Code) + "</p2000><p2003>1</p2003><p2102>0</p2102><p1023>2</p1023><p2108>0</p2108>", sent[0]);
                Assert.Contains("<GetTestReqKM><p2003>1</p2003><p1023>2</p1023>", sent[1]);
                // The result fields come from the register's answers: local validation 3, process
                // code 2, code type 2, and no online error or error description.
                Assert.Equal(3, result.LocalValidateResult);
                Assert.Equal(2, result.ItemProcessCode);
                Assert.Equal(2, result.MarkingCodeType);
                Assert.Equal(0, result.MarkingParseResult);
                Assert.Equal(0, result.OnlineValidateResult);
                Assert.Equal(0, result.ItemStatusCode);
                Assert.False(result.IsOnlineValidationError);
                Assert.Null(result.OnlineValidationErrorDescription);
            }
        }

        [Fact]
        public void AMalformedOrEmptyCodeIsRefusedAndNotRequested()
        {
            using (var register = new Register())
            {
                // Each case gives a code, the expected local result and the ending of the error
                // description. A code that does not start with 01 and a GTIN gives 1; an empty
                // code gives 0.
                foreach (var (code, local, reason) in new[] { ("04600439931256ABC", 1, "не начинается с 01 и GTIN"), ("", 0, "пуст") })
                {
                    var mark = register.Front.Log.Lines.Count;
                    var result = Check(register, Register.Coffee(), code);
                    // Only the TestMark command is sent, so the online request is skipped and
                    // ItemProcessCode and OnlineValidateResult stay null.
                    Assert.Contains("<TestMark>", Assert.Single(register.SentSince(mark)));
                    Assert.Equal(local, result.LocalValidateResult);
                    Assert.EndsWith(reason, result.OnlineValidationErrorDescription);
                    Assert.Null(result.ItemProcessCode);
                    Assert.Null(result.OnlineValidateResult);
                }
            }
        }

        [Fact]
        public void AFractionalItemSendsItsFractionAndAWeighedOneItsUnit()
        {
            using (var register = new Register())
            {
                var quarter = Register.Coffee();
                quarter.Amount = 0.25m;
                // A quarter of a cup is sent as Amount 0.25 with the fraction 1/4. The fraction
                // follows p2108 as p1291, holding the numerator in p1293 and the denominator in
                // p1294.
                quarter.Ffd12 = new ChequeSaleFfd12Data { IsFractionalAmount = true, AmountNumerator = 1, AmountDenominator = 4 };
                var mark = register.Front.Log.Lines.Count;
                Assert.Equal(2, Check(register, quarter, Code).ItemProcessCode);
                // The interpolated {0.25m} uses the current culture's decimal separator, so the
                // expected text follows the culture the tests run under.
                Assert.Contains($"<p2003>1</p2003><p2102>0</p2102><p1023>{0.25m}</p1023><p2108>0</p2108><p1291><p1293>1</p1293><p1294>4</p1294></p1291></TestMark>", register.SentSince(mark)[0]);

                var cheese = Register.Cheese250();
                // The cheese is a weighed item with unit 11. It sends p2003 as 2 and the unit in
                // p2108, and TestMark closes right after p2108 with no fraction block. The online
                // request repeats p2003 as 2.
                cheese.Ffd12.Unit = 11;
                mark = register.Front.Log.Lines.Count;
                Assert.Equal(2, Check(register, cheese, Code).ItemProcessCode);
                Assert.Contains($"<p2003>2</p2003><p2102>0</p2102><p1023>{0.25m}</p1023><p2108>11</p2108></TestMark>", register.SentSince(mark)[0]);
                Assert.Contains("<GetTestReqKM><p2003>2</p2003>", register.SentSince(mark)[1]);
            }
        }
    }
}
