/*
 * Tests text printing, DirectIo commands, the driver parameters and the customer display against
 * the XML sent to the register. Markup builds one document with plain, large and double-font
 * lines, a QR code, a barcode, a bell, a logo and a drawer element. Print feeds that document to
 * PrintText and returns the sent commands, leaving out the Get state reads. Expected command
 * arrays are compared in full and in order, so any added, dropped or reordered command fails the
 * test. A document holding only a barcode makes PrintText throw DeviceException and leaves a
 * document open. Tests then expect that open document to be cancelled, either before the next
 * print or by the CancelFD command.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using FrontHost;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Spark130.Tests
{
    public class PrintTests
    {
        // The drawer is asked for by an f1 OPENCD line in blocks (the splitter keeps no pulse) and by a pulse line by line.
        private static string Markup(string drawer) => "<doc><f0>Стол 4</f0><f0>Гость 2</f0><f2>ИТОГО 585</f2>"
            + "<qrcode size=\"small\">t=1&amp;s=585</qrcode><barcode>4600000000008</barcode><bell /><logo />" + drawer + "</doc>";

        /// <summary>
        /// The mark is taken before PrintText, so only the commands sent by this call are returned.
        /// </summary>
        private static string[] Print(Register register, string markup)
        {
            var mark = register.Front.Log.Lines.Count;
            register.Cash.PrintText(new PrintTextTask { Document = new Document { Markup = XElement.Parse(markup) } }, register.Cashier, new ViewManager(null));
            // The commands that change the register, without the state reads (Get*).
            return register.SentSince(mark).Where(c => !c.StartsWith("<Get")).ToArray();
        }

        [Fact]
        public void TextBlocksPrintFontsCodesAndTheDrawerInOneNonFiscalDocument()
        {
            // PrintCashNumber adds a first line with cash register number 3, taken from the
            // fixture's point of sale. In block mode, consecutive f0 lines join into one AddTXT,
            // each followed by a space and a newline, and each font has its own FN code. The bell
            // and logo send nothing. The QR code becomes AddBC TYPE 1 at Y 100, centred; the
            // barcode becomes TYPE 0 at Y 50.
            using (var register = new Register(new { PrintCashNumber = true }))
            {
                Assert.Equal(new[]
                {
                    "<SNonFD R=\"0\" />",
                    "<AddTXT FN=\"000000\"><Str>Касса: 3</Str></AddTXT>",
                    "<AddTXT FN=\"000200\"><Str>Стол 4 \nГость 2 \n</Str></AddTXT>",
                    "<AddTXT FN=\"044000\"><Str>ИТОГО 585 \n</Str></AddTXT>",
                    "<AddBC TYPE=\"1\" X=\"1\" Y=\"100\" ALIGN=\"1\"><VAL>t=1&amp;s=585</VAL></AddBC>",
                    "<AddBC TYPE=\"0\" X=\"1\" Y=\"50\" ALIGN=\"0\"><VAL>4600000000008</VAL></AddBC>",
                    "<OpenCdrw />",
                    "<ENonFD />"
                }, Print(register, Markup("<f1>OPENCD</f1>")));
            }
        }

        [Fact]
        public void TextLineByLineClosesItsDocumentAndALeftoverDocumentIsCancelledFirst()
        {
            // With UseTextBlocks false, each line is its own AddTXT with no trailing space or
            // newline. SparkFont2Size 2 changes f2's FN from 044000 to 022000, and a pulse element
            // opens the drawer.
            using (var register = new Register(new { UseTextBlocks = false, SparkFont2Size = 2 }))
            {
                // The failed print leaves a document open, so the next print must begin with
                // CancelFD before SNonFD.
                Assert.Throws<DeviceException>(() => Print(register, "<doc><barcode>123</barcode></doc>"));
                Assert.Equal(new[]
                {
                    "<CancelFD />",
                    "<SNonFD R=\"0\" />",
                    "<AddTXT FN=\"000200\"><Str>Стол 4</Str></AddTXT>",
                    "<AddTXT FN=\"000200\"><Str>Гость 2</Str></AddTXT>",
                    "<AddTXT FN=\"022000\"><Str>ИТОГО 585</Str></AddTXT>",
                    "<AddBC TYPE=\"1\" X=\"1\" Y=\"100\" ALIGN=\"1\"><VAL>t=1&amp;s=585</VAL></AddBC>",
                    "<AddBC TYPE=\"0\" X=\"1\" Y=\"50\" ALIGN=\"0\"><VAL>4600000000008</VAL></AddBC>",
                    "<OpenCdrw />",
                    "<ENonFD />"
                }, Print(register, Markup("<pulse />")));
            }
        }

        private static DirectIoResult Io(Register register, string command)
            => register.Cash.DirectIo(new DirectIoTask { CommandCode = command }, register.Cashier, new ViewManager(null));

        [Fact]
        public void DirectIoReadsTheClockMakesTheSettlementsReportAndPrintsTheLastDocument()
        {
            using (var register = new Register())
            {
                // Four commands are offered, in this order. Any other code is handled as shown
                // further down.
                Assert.Equal(new[] { "GetTimeCommand", "PrintLastFdCommand", "CRep", "CancelFD" }, register.Cash.GetQueryInfo().SupportedCommands.Select(c => c.Code));

                // The clock comes back in ResultData under its label, formatted as the label
                // followed by yyyy-MM-dd HH:mm:ss. Its value must fall within the last minute.
                var clock = Io(register, "GetTimeCommand").ResultData["Дата/Время ККТ"];
                Assert.InRange(DateTime.ParseExact(clock, "'Дата/Время ККТ 'yyyy-MM-dd HH:mm:ss", null), DateTime.Now.AddMinutes(-1), DateTime.Now);

                var report = Io(register, "CRep").Document.Value;
                // The document number is the last space-separated word of the report message.
                // PrintLastFdCommand must then request that same number with GetFDocFull.
                var fd = report.Substring(report.LastIndexOf(' ') + 1);
                Assert.StartsWith("Отчет о состоянии расчетов напечатан. ФД N: ", report);

                var mark = register.Front.Log.Lines.Count;
                Assert.Equal($"Фискальный документ {fd} напечатан", Io(register, "PrintLastFdCommand").Document.Value);
                Assert.Contains(register.SentSince(mark), l => l.Contains($"<GetFDocFull FD=\"{fd}\""));

                // An unknown code such as Beep returns a result with neither Document nor
                // ResultData, and does not throw.
                var unknown = Io(register, "Beep");
                Assert.Null(unknown.Document);
                Assert.Null(unknown.ResultData);
            }
        }

        [Fact]
        public void DirectIoCancelFdCancelsAnOpenDocumentAndWithNoneGivesTheRegistersError()
        {
            using (var register = new Register())
            {
                // After a failed print, the first CancelFD reports success with answer code 0. A
                // second CancelFD throws with the register's no-open-document message. Printing
                // afterwards still ends with ENonFD.
                Assert.Throws<DeviceException>(() => Print(register, "<doc><barcode>123</barcode></doc>"));
                Assert.Equal("Чек отменен. Код ответа ККТ: 0", Io(register, "CancelFD").Document.Value);
                Assert.Equal("Ошибка: незакрытый документ отсутствует", Assert.Throws<DeviceException>(() => Io(register, "CancelFD")).Message);
                Assert.Contains("<ENonFD />", Print(register, "<doc><f0>После отмены</f0></doc>"));
            }
        }

        [Fact]
        public void DriverParametersTakeTheWidthsFromTheFontSettingsAndTheCustomerDisplayOnlyLogs()
        {
            // Two unstarted registers exist at once, since the driver parameters come from
            // settings alone. Font2Width follows SparkFont2Size: 56 at size 1 and 7 at size 8. The
            // first two widths are taken from their settings as given.
            using (var small = new Register(new { SparkFont0Width = 48, SparkFont1Width = 32, SparkFont2Size = 1 }, start: false))
            using (var large = new Register(new { SparkFont2Size = 8 }, start: false))
            {
                var parameters = small.Cash.GetCashRegisterDriverParameters();
                Assert.Equal((48, 32, 56), (parameters.Font0Width, parameters.Font1Width, parameters.Font2Width));
                Assert.True(parameters.CanPrintText && parameters.CanPrintBarcode && parameters.CanPrintQRCode && parameters.CanUseFontSizes
                    && parameters.ZeroCashOnClose && parameters.IsRegisterStatusSupported);
                // Cancellation, bill tasks and pay-in after session close are all reported as
                // unsupported.
                Assert.False(parameters.IsCancellationSupported || parameters.IsBillTaskSupported || parameters.SupportsPayInAfterSessionClose);
                Assert.Equal(7, large.Cash.GetCashRegisterDriverParameters().Font2Width);

                var mark = large.Front.Log.Lines.Count;
                // The customer display calls send no command. CustomerDisplayText only writes a
                // log line naming the method.
                large.Cash.CustomerDisplayIdle(TimeSpan.FromSeconds(30));
                large.Cash.CustomerDisplayText(new CustomerDisplayTextTask());
                Assert.Empty(large.SentSince(mark));
                Assert.EndsWith("Method CustomerDisplayText.", large.Front.Log.Lines.Last());
            }
        }
    }
}
