/*
 * Builds the fixture every test uses: a Front host given a cashier, a point of sale, two products,
 * two orders and optional settings, with the plugin loaded and one register created. The
 * constructor first clears the SPARK_STUB_ environment variables, so values set by an earlier test
 * do not carry over. It then loads the plugin, creates the register and, unless start is false,
 * starts it. Tests read outcomes from Front.Log: SentSince takes a line count recorded earlier and
 * returns the commands logged after it. The helpers build sales, cheques and shifts, and Dispose
 * disposes the plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Spark130.FFD12.Plugin;
using Xunit;

// The register stand-in keeps one register per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spark130.Tests
{
    /// <summary>
    /// The front of the start program with the plugin loaded and one register created through the
    /// factory, on the register stand-in.
    /// </summary>
    public sealed class Register : IDisposable
    {
        /// <summary>
        /// These fixed ids are given to the Front as products and orders. Sales and cheques built
        /// by the helpers refer to the same ids.
        /// </summary>
        public static readonly Guid Cup = new Guid("6f1c7a52-0000-4000-8000-0000000000a1");
        public static readonly Guid Cheese = new Guid("6f1c7a52-0000-4000-8000-0000000000a2");
        public static readonly Guid Cafe = new Guid("6f1c7a52-0000-4000-8000-0000000000b1");
        public static readonly Guid Site = new Guid("6f1c7a52-0000-4000-8000-0000000000b2");

        /// <summary>
        /// This cashier's names and taxpayer id go into SetCashier. ShiftTests expect the full
        /// name, last name first, by default, and the short Name when PrintFullCashierName is
        /// false.
        /// </summary>
        public readonly User Cashier = new User
        {
            Id = Guid.NewGuid(), Name = "ivanova", TaxpayerId = "500100732259", FirstName = "Анна", LastName = "Иванова"
        };

        /// <summary>
        /// Each instance gets a fresh temp folder, so one test's order store is never seen by
        /// another.
        /// </summary>
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "spark-" + Guid.NewGuid());

        /// <summary>
        /// settings is an anonymous object whose property names are setting keys. JObject turns it
        /// into the key-to-value map that the Front receives.
        /// </summary>
        public Register(object settings = null, bool start = true)
        {
            // Setting each variable to null removes it from the process environment, which returns
            // the register's reported conditions to their defaults.
            foreach (var name in new[] { "PORT", "PAPER", "PAPER_NEAR_END", "COVER", "CLOCK_LAG_MIN", "OFD", "TAX_SYSTEMS", "PRINT_FAULTS" })
            {
                Environment.SetEnvironmentVariable("SPARK_STUB_" + name, null);
            }

            var input = new Input
            {
                Users = { Cashier },
                PointsOfSale = { new PointOfSale { CashRegisterNumber = 3 } },
                Restaurant = new Restaurant { DepartmentCode = "D1" },
                Products =
                {
                    new Product { Id = Cup, Name = "Капучино", MeasuringUnit = new MeasuringUnit { Name = "шт" } },
                    new Product { Id = Cheese, Name = "Сыр", MeasuringUnit = new MeasuringUnit { Name = "кг" } }
                },
                Orders =
                {
                    new Order { Id = Cafe, Number = 57, OriginName = "CAFE", CashierId = Cashier.Id },
                    new Order { Id = Site, Number = 58, OriginName = "SITE", CashierId = Cashier.Id }
                },
                Settings = settings == null ? new Dictionary<string, JToken>() : JObject.FromObject(settings).ToObject<Dictionary<string, JToken>>()
            };
            Front = new Front(input, dataFolder);
            Plugin = Front.LoadPlugin();
            Cash = Front.CreateRegister();
            // With start false, tests call Start themselves, often after setting environment
            // variables that the register reads when it starts.
            if (start)
            {
                Cash.Start();
            }
        }

        public Front Front { get; }
        public SparkPlugin Plugin { get; }
        public ICashRegister Cash { get; }
        /// <summary>
        /// MarkingTests rely on the created register also implementing IFfdCashRegister; otherwise
        /// this cast throws InvalidCastException.
        /// </summary>
        public IFfdCashRegister Ffd => (IFfdCashRegister)Cash;
        public string DataFolder => dataFolder;

        /// <summary>The XML commands SparkService sent since the mark.</summary>
        public List<string> SentSince(int mark) => Front.Log.Lines.Skip(mark)
            .Where(l => l.StartsWith(SentPrefix)).Select(l => l.Substring(SentPrefix.Length)).ToList();

        /// <summary>
        /// A line counts as a sent command only if it starts with exactly this prefix, arrow
        /// included. SentSince cuts the prefix off and keeps the XML.
        /// </summary>
        private const string SentPrefix = "INFO SparkService: –> ";

        /// <summary>A card payment of the sum, or none.</summary>
        public static List<ChequeCardPayment> Card(decimal sum)
            => sum == 0m ? new List<ChequeCardPayment>() : new List<ChequeCardPayment> { new ChequeCardPayment { Sum = sum } };

        /// <summary>Two cups of coffee, 360.00 at VAT 20%.</summary>
        public static ChequeSale Coffee() => new ChequeSale
        {
            ProductId = Cup, Code = "101", Name = "Капучино", Price = 180m, Amount = 2m, Sum = 360m, DiscountSum = 0m,
            IncreaseSum = 0m, IsTaxable = true, Vat = 20m, TransferType = ChequeTransferType.Nal, ItemCategory = "1",
            Ffd12 = new ChequeSaleFfd12Data()
        };

        /// <summary>A quarter of a kilogram of cheese, 225.00 at VAT 10%.</summary>
        public static ChequeSale Cheese250() => new ChequeSale
        {
            ProductId = Cheese, Code = "205", Name = "Сыр", Price = 900m, Amount = 0.25m, Sum = 225m, DiscountSum = 0m,
            IncreaseSum = 0m, IsTaxable = true, Vat = 10m, TransferType = ChequeTransferType.Nal, ItemCategory = "1",
            Ffd12 = new ChequeSaleFfd12Data()
        };

        /// <summary>A receipt of the order, paid in cash and by card.</summary>
        public ChequeTask Cheque(Guid order, decimal cash, decimal card, params ChequeSale[] sales) => new ChequeTask
        {
            OrderId = order, OrderNumber = order == Cafe ? 57 : 58, TableNumber = 4, CashierId = Cashier.Id,
            CashierName = Cashier.Name, CashierTaxpayerId = Cashier.TaxpayerId, Sales = sales.ToList(), CashPayment = cash,
            CardPayments = Card(card), ResultSum = cash + card
        };

        /// <summary>
        /// Runs the task with the Front's Operations and a ViewManager built from the given
        /// answers.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask task, params bool[] answers)
            => Cash.DoCheque(task, new ViewManager(answers), null, Front.Operations);

        /// <summary>Closes a shift left open and opens a new one.</summary>
        public CashRegisterResult NewShift()
        {
            // The Z report comes first so that a shift left open is closed before the new one is
            // opened. On an already closed shift it sends no close, as ShiftTests check.
            Cash.DoZReport(null, new ZReportTask(), Cashier, new ViewManager(null));
            return Cash.DoOpenSession(new OpenSessionTask(), Cashier, new ViewManager(null));
        }

        /// <summary>
        /// Only the plugin is disposed; the temp data folder stays on disk.
        /// </summary>
        public void Dispose()
        {
            Plugin.Dispose();
        }
    }
}
