/*
 * Connects the front's fiscal cash-register interface to a Spark130 register through an
 * ISparkService. Start creates that service from the settings, initializes it and caches the
 * register's registration parameters in currentRegisterData, and every later operation needs both.
 * DoCheque handles sales and refunds and DoFfd11Correction handles corrections: each sends an
 * ordered command chain (document start, header text, items with an optional marking sub-sequence,
 * payments, trailer text, closing) and ends by reading totals back through GetCashRegisterData.
 * Free text passes through ConvertHtmlPrintBlocks, SplitDocToBlocksByTag and PrintTextInternal,
 * which share the _nonFiscalDocumentOpened flag across calls so consecutive blocks stay in one
 * non-fiscal document. DoPayIn and DoPayOut send no deposit or withdrawal command to the device;
 * they record amounts per shift through SparkContext, and the net result in devicePayInCashSum is
 * folded into the expected drawer balance and the status figures.
 */
namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Settings;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Devices;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.Extensions;
    using Resto.Front.Api.Spark130.FFD12.Plugin.Extensions;
    using Resto.Front.Api.UI;

    using Newtonsoft.Json;

    using Resto.Front.Api;
    using Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands;

    using ChequeTransferTypeExtension = Extensions.ChequeTransferTypeExtension;
    using GetFullCashierNameExtension = Extensions.GetFullCashierNameExtension;
    using MappingExtension = Extensions.MappingExtension;
    using MeasureUnitExtension = Extensions.MeasureUnitExtension;
    using Orders = OrdersStorage.Orders;
    using RoundingType = Enums.RoundingType;
    using static PluginHelpers;
    using KktRcErrorException = Exceptions.SparkService.KktRcErrorException;
    using RcErrorException = Exceptions.SparkService.RcErrorException;

    /// <summary>
    /// Implements IFfdCashRegister and derives from MarshalByRefObject, so calls from another
    /// application domain reach this instance by reference rather than a copy. Each instance is
    /// tied to one DeviceId and keeps its own service, state and cached register data.
    /// </summary>
    public sealed class Spark130CashRegister : MarshalByRefObject, IFfdCashRegister
    {
        /// <summary>
        /// Raw settings object handed back by GetDeviceInfo. The constructor and Setup always
        /// assign it together with sparkSettings, so the two describe the same configuration.
        /// </summary>
        private CashRegisterSettings _cashRegisterSettings;

        /// <summary>
        /// Typed view of the settings, read by every setting property below on each access. After
        /// Setup swaps it, most options therefore take effect on the next operation even without a
        /// restart. The sensor-ignore flags and connection values are the exception, because Start
        /// passes them into the service constructor.
        /// </summary>
        private Spark130Settings sparkSettings;

        private const string DeviceFriendlyName = "СПАРК-130-Ф (ФФД 1.2)";
        /// <summary>
        /// Starts as Off and becomes On only after Start has initialized the service and checked
        /// the clock. Setup reads it through GetDeviceInfo to decide whether a restart is needed.
        /// </summary>
        private State _state = State.Off;
        /// <summary>
        /// Assigned only in Start, so Start must have run before any device operation. A dummy or
        /// real implementation is chosen there from UseDummySparkService.
        /// </summary>
        private ISparkService _spark;
        /// <summary>
        /// Status text returned by GetDeviceInfo: a fixed text after start or stop, or the
        /// exception message when Start fails.
        /// </summary>
        private string _stateComment;
        /// <summary>
        /// Set when PrintTextInternal sends SNonFD and cleared when it sends ENonFD or cancels an
        /// open document. Because it is an instance field it survives between calls, which lets
        /// several text blocks of one print job share a single non-fiscal document that only the
        /// last block closes.
        /// </summary>
        private bool _nonFiscalDocumentOpened;

        /// <summary>
        /// Net cash deposited minus withdrawn in the current shift, as recorded through
        /// SparkContext. It begins at zero and is rewritten by GetCashRegisterData, DoPayIn and
        /// DoPayOut; GetCashRegisterStatus reads whatever value the last of those calls left.
        /// </summary>
        public decimal? devicePayInCashSum = new decimal();

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the instance is not disconnected
        /// while the host keeps a proxy to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Chooses the receipt type code sent with the document. An explicit documentType is cast
        /// through unchanged; otherwise the flags decide: neither set gives 1, refund only 2, buy
        /// only 3, both 4. A plain refund (isRefund true, isBuy false) gives 2, which
        /// GetReceiptTypeName names as a return of income and which the print-suppression checks
        /// compare against.
        /// </summary>
        private static uint GetP1054(int? documentType, bool isRefund, bool isBuy)
        {
            if (documentType != null)
            {
                return (uint)documentType;
            }

            if (!isRefund && !isBuy)
            {
                return 1;
            }
            else if (isRefund && !isBuy)
            {
                return 2;
            }
            else if (!isRefund && isBuy)
            {
                return 3;
            }


            // Only reached when both isRefund and isBuy are true.
            return 4;
        }

        /// <summary>
        /// Создание модели плагина.
        /// </summary>
        /// <param name="deviceId">Идентификатор устройства.</param>
        /// <param name="cashRegisterSettings">Настройки устройства.</param>
        public Spark130CashRegister(Guid deviceId, CashRegisterSettings cashRegisterSettings)
        {
            DeviceId = deviceId;
            _cashRegisterSettings = cashRegisterSettings;
            // Wraps the same settings object in Spark130Settings. No device work happens here; the
            // service is created later in Start.
            sparkSettings = new Spark130Settings(cashRegisterSettings);
        }

        /// <summary>
        /// Static shortcut to the host log, used by the PluginHelpers.Debug dumps in DoCheque.
        /// </summary>
        private static ILog Log { get => PluginContext.Log; }

        /// <summary>
        /// Registration parameters read once by RParamReg in Start and reused by cheques,
        /// corrections and status. P1062 supplies the taxation-system bitmask, P1009 and P1187
        /// decide whether address and place must be sent, and P1013, P1037, P1048 and P1018 fill
        /// status fields. If RParamReg fails in Start, the value stays null while the device is
        /// still marked On.
        /// </summary>
        public SparkCommands.RParamRegResult currentRegisterData { get; set; }

        public Guid DeviceId { get; }

        public string DeviceName => DeviceFriendlyName;

        /// <summary>
        /// Logs the call and returns a snapshot of state, comment and raw settings without querying
        /// the device.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            PluginContext.Log.Info($"{System.Reflection.MethodBase.GetCurrentMethod().Name}: '{DeviceName} ({DeviceId})'");

            return new DeviceInfo
            {
                State = _state,
                Comment = _stateComment,
                Settings = _cashRegisterSettings
            };
        }

        /// <summary>
        /// Printing is on unless DoNotPrint is explicitly true, so an absent setting means print.
        /// When this is false, DoCheque skips its print stage, PrintTextInternal prints nothing,
        /// and Z report and shift opening pass false as their print flag.
        /// </summary>
        private bool MustPrint => !(sparkSettings.DoNotPrint?.Value == true);

        /// <summary>
        /// These three flags are fixed into the SparkService when Start constructs it.
        /// npeErrorIgnore is also read by DoCheque, where it removes Kktrc 506 from the range of
        /// codes that switch the retry to Print.
        /// </summary>
        private bool npeErrorIgnore => sparkSettings.IgnoreNPESensorError?.Value ?? false;
        private bool paperIgnore => sparkSettings.IgnorePaperSensorError?.Value ?? false;
        private bool coverOpenIgnore => sparkSettings.IgnoreCoverOpenError?.Value ?? false;

        /// <summary>
        /// Becomes the first EChCommand argument in DoCheque: 1 when quantities are printed, 0 when
        /// DoNotPrintQuantity is true.
        /// </summary>
        private bool printQuantity => !(sparkSettings.DoNotPrintQuantity?.Value == true);

        /// <summary>
        /// When on, DoCheque adds P1084 and P1854 values built from order number, department, cash
        /// number and sale codes. An absent setting counts as on.
        /// </summary>
        private bool useP1084 => sparkSettings.Use1084?.Value ?? true;

        /// <summary>
        /// Chooses between printing markup line by line and splitting it into font-grouped blocks
        /// through SplitDocToBlocksByTag. An absent setting selects blocks.
        /// </summary>
        private bool useTextBlocks => sparkSettings.UseTextBlocks?.Value ?? true;

        /// <summary>
        /// When on, Start rewrites the register clock if the PC clock is more than five whole
        /// minutes later.
        /// </summary>
        private bool setDateTime => sparkSettings.CorrectDateTime?.Value ?? true;

        /// <summary>
        /// Selects the cashier's full name from GetFullCashierName instead of the short name, for
        /// cheques, corrections, reports and shift opening.
        /// </summary>
        private bool useFullCashierName => sparkSettings.PrintFullCashierName?.Value ?? false;

        /// <summary>
        /// When true, DoZReport closes the shift with its print flag false.
        /// </summary>
        private bool doNotPrintZReport => sparkSettings.DoNotPrintZReport?.Value ?? false;

        /// <summary>
        /// Name of the option marked default in PrintDiscount. DoCheque compares it with "Unit" to
        /// print each item's discount after that item, and with "Total" to print one summed line
        /// before ECh. First throws InvalidOperationException when no option is marked default.
        /// </summary>
        private string printdiscount
        {
            get
            {
                return sparkSettings.PrintDiscount.Values.First(value => value.IsDefault).Name;
            }
        }

        /// <summary>
        /// Same scheme as printdiscount, applied to increases and compared with "Unit" and "Total"
        /// in DoCheque.
        /// </summary>
        private string printincrease
        {
            get
            {
                return sparkSettings.PrintIncrease.Values.First(value => value.IsDefault).Name;
            }
        }

        public bool IsPrimary => throw new NotImplementedException();

        /// <summary>
        /// Together with printCorrectionReceipt and printRefundReceipt, decides whether a receipt
        /// whose order origin is listed in OrderSource is still printed; all three default to
        /// printing when absent. This one covers correction receipts of type 1.
        /// </summary>
        private bool printCorrectionReceiptSale => sparkSettings.PrintCorrectionReceiptSale?.Value ?? true;

        /// <summary>
        /// Covers correction receipts of type 2 in DoFfd11Correction.
        /// </summary>
        private bool printCorrectionReceipt => sparkSettings.PrintCorrectionReceipt?.Value ?? true;

        /// <summary>
        /// Covers ordinary receipts of type 2 in DoCheque.
        /// </summary>
        private bool printRefundReceipt => sparkSettings.PrintRefundReceipt?.Value ?? true;

        /// <summary>
        /// Comma-separated order origin names. An empty string yields no names, so origin-based
        /// suppression never applies.
        /// </summary>
        private string orderSourceValue => sparkSettings.OrderSource?.Value ?? "";

        /// <summary>
        /// Creates the service, initializes it, aligns the clock and marks the device On, then logs
        /// version and settings and caches register parameters. Failures in Initialize, GetDt or
        /// SetDt set the state to Off with the exception text and surface as
        /// DeviceRegistrationException. Failures of the version or parameter reads that follow are
        /// only logged and leave the device On.
        /// </summary>
        public void Start()
        {
            LogInfo("Spark Device Start");

            // Absent numeric settings become 0 before they are passed to the service constructor.
            int port = (int)(sparkSettings.SparkServicePort?.Value ?? 0);
            int id = (int)(sparkSettings.SparkServiceId?.Value ?? 0);
            int sparkLibResponseLength = (int)(sparkSettings.SparkLibResponseLength?.Value ?? 0);
            if (sparkSettings.UseDummySparkService?.Value ?? false)
            {
                _spark = new SparkDummyService(port, new SparkProvider());
            }
            else
            {
                // The sensor-ignore flags are captured here, so a later change reaches the service
                // only through the restart that Setup performs.
                _spark = new SparkService((int)id, port, sparkLibResponseLength, new SparkProvider(), npeErrorIgnore, paperIgnore, coverOpenIgnore);
            }

            try
            {
                _spark.Initialize();

                // GetDt runs inside the try, so a register that cannot report its time fails the
                // whole start.
                SparkCommands.GetDtResult sparkDateTime = _spark.GetDt();

                LogInfo($"Device :: '{DeviceName} ({DeviceId})' was started. Device time: {sparkDateTime.Dt}");

                if (sparkDateTime != null && setDateTime)
                {
                    // A value that does not parse leaves sparkDT at DateTime.MinValue, which makes
                    // the difference enormous, so the clock is then always rewritten.
                    DateTime.TryParse(sparkDateTime.Dt, out var sparkDT);

                    // Only a PC clock ahead of the register triggers a correction, and minutes are
                    // truncated to whole numbers. A lag of 5 minutes 50 seconds gives 5 and is
                    // left alone; 6 minutes 10 seconds gives 6 and sets the clock. A register
                    // running ahead gives a negative number and is never corrected.
                    if ((int)(DateTime.Now - sparkDT).TotalMinutes > 5)
                    {
                        // The new time is local PC time formatted to seconds, without an offset.
                        var dateTimeString = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                        _spark.SetDt(dateTimeString);
                    }
                }

                _state = State.On;
                _stateComment = "Работает";

                if (_state == State.On)
                {
                    try
                    {
                        // Version data is only logged; nothing else reads it.
                        var version = _spark.GetVerKKT();
                        LogInfo("Device Name: " + version.Name + ", Device ID: " + version.Id + ", " + $"Printer Model: {version.Model}, " + "FW Ver: " + version.Ver);
                        // Reading .Value on every setting here assumes all of them are present. A
                        // null one throws and is caught below, where it is logged as a data read
                        // failure.
                        LogInfo("Device Settings :: " + $"SparkServiceId: '{sparkSettings.SparkServiceId.Value}', " + $"SparkServicePort: '{sparkSettings.SparkServicePort.Value}', " + $"SparkFont0Width: '{sparkSettings.SparkFont0Width.Value}', " + $"SparkFont1Width: '{sparkSettings.SparkFont1Width.Value}', " + $"SparkFont2Size: '{sparkSettings.SparkFont2Size.Value}', " + $"CorrectDateTime: '{sparkSettings.CorrectDateTime.Value}', " + $"Use1084: '{sparkSettings.Use1084.Value}', " + $"IgnoreNPESensorError: '{sparkSettings.IgnoreNPESensorError.Value}', " + $"IgnorePaperensorError: '{sparkSettings.IgnorePaperSensorError.Value}', " + $"IgnoreCoverOpenError: '{sparkSettings.IgnoreCoverOpenError.Value}', " + $"DoNotPrintQuantity: '{sparkSettings.DoNotPrintQuantity.Value}', " + $"PrintReportOnOpenShift: '{sparkSettings.PrintReportOnOpenShift.Value}', " + "CorrectionAddress: '" + sparkSettings.CorrectionAddress.Value + "', CorrectionPlace: '" + sparkSettings.CorrectionPlace.Value + "', " + $"PrintTableNumber: '{sparkSettings.PrintTableNumber.Value}', " + $"PrintOrderNumber: '{sparkSettings.PrintOrderNumber.Value}', " + $"PrintCashNumber: '{sparkSettings.PrintCashNumber.Value}', " + $"PrintFullCashierName: '{sparkSettings.PrintFullCashierName.Value}', " + $"PrintCorrectionReceipt: '{sparkSettings.PrintCorrectionReceipt.Value}', " + $"PrintRefundReceipt: '{sparkSettings.PrintRefundReceipt.Value}', " + "OrderSource: '" + sparkSettings.OrderSource.Value + "', PrintDiscount: " + sparkSettings.PrintDiscount.Values.First(v => v.IsDefault).Name + "', PrintIncrease: " + sparkSettings.PrintIncrease.Values.First(v => v.IsDefault).Name + "', " + $"DoNotPrintZReport: '{sparkSettings.DoNotPrintZReport.Value}'");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"Can not get device: '{DeviceName} ({DeviceId})' data", ex);
                        LogException(ex);
                    }

                    try
                    {
                        // The cached parameters are read by DoCheque, DoFfd11Correction,
                        // GetCashRegisterData and GetCashRegisterStatus. A failure here is only
                        // logged.
                        currentRegisterData = _spark.RParamReg();
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"Can not get device: '{DeviceName} ({DeviceId})' data", ex);
                        LogException(ex);
                    }
                }

            }
            catch (Exception ex)
            {
                _state = State.Off;
                _stateComment = ex.Message;
                PluginContext.Log.Error($"Device: '{DeviceName} ({DeviceId})' wasn't started", ex);
                LogException(ex);

                // The original message is passed on in the DeviceRegistrationException, while the
                // log keeps the full exception.
                throw new DeviceRegistrationException(ex.Message);
            }
        }


        /// <summary>
        /// Only changes the recorded state. No command is sent and the service object stays
        /// assigned.
        /// </summary>
        public void Stop()
        {
            LogInfo($"Device :: '{DeviceName} ({DeviceId})' was stopped.");

            _state = State.Off;
            _stateComment = "Остановлен";
        }

        /// <summary>
        /// Builds a typed view of the new settings and compares it with the current one. If any
        /// listed value differs and the device is On, it stops, installs the new settings and runs
        /// Start again; otherwise it only swaps the settings. Tax items are compared by count, but
        /// a changed rate with the same count is still picked up because GetVatId reads the current
        /// FiscalRegisterTaxItems on every sale.
        /// </summary>
        public void Setup(DeviceSettings newSettings)
        {
            LogInfo($"Device Setup started");

            // The cast assumes the host passes a CashRegisterSettings; any other type throws
            // InvalidCastException here, before anything changes.
            Spark130Settings newfrontSettings = new Spark130Settings((CashRegisterSettings)newSettings);

            bool useSettingsWhichRequireRestart =
                this.sparkSettings.Use1084.Value != newfrontSettings.Use1084.Value ||
                this.sparkSettings.SparkServiceId.Value != newfrontSettings.SparkServiceId.Value ||
                this.sparkSettings.UseTextBlocks.Value != newfrontSettings.UseTextBlocks.Value ||
                this.sparkSettings.SparkFont1Width.Value != newfrontSettings.SparkFont1Width.Value ||
                this.sparkSettings.SparkFont0Width.Value != newfrontSettings.SparkFont0Width.Value ||
                this.sparkSettings.CorrectDateTime.Value != newfrontSettings.CorrectDateTime.Value ||
                this.sparkSettings.CorrectionAddress.Value != newfrontSettings.CorrectionAddress.Value ||
                this.sparkSettings.CorrectionPlace.Value != newfrontSettings.CorrectionPlace.Value ||
                this.sparkSettings.DoNotPrintQuantity.Value != newfrontSettings.DoNotPrintQuantity.Value ||
                this.sparkSettings.PrintReportOnOpenShift.Value != newfrontSettings.PrintReportOnOpenShift.Value ||
                this.sparkSettings.PrintFullCashierName.Value != newfrontSettings.PrintFullCashierName.Value ||
                this.sparkSettings.PrintIncrease.Values.First(v => v.IsDefault).Name != newfrontSettings.PrintIncrease.Values.First(v => v.IsDefault).Name ||
                this.sparkSettings.PrintDiscount.Values.First(v => v.IsDefault).Name != newfrontSettings.PrintDiscount.Values.First(v => v.IsDefault).Name ||
                this.sparkSettings.PrintOrderNumber.Value != newfrontSettings.PrintOrderNumber.Value ||
                this.sparkSettings.SparkFont2Size.Value != newfrontSettings.SparkFont2Size.Value ||
                this.sparkSettings.SparkServicePort.Value != newfrontSettings.SparkServicePort.Value ||
                this.sparkSettings.SparkLibResponseLength.Value != newfrontSettings.SparkLibResponseLength.Value ||
                this.sparkSettings.UseDummySparkService?.Value != newfrontSettings.UseDummySparkService?.Value ||
                this.sparkSettings.PrintTableNumber.Value != newfrontSettings.PrintTableNumber.Value ||
                this.sparkSettings.IgnoreNPESensorError.Value != newfrontSettings.IgnoreNPESensorError.Value ||
                this.sparkSettings.IgnoreCoverOpenError.Value != newfrontSettings.IgnoreCoverOpenError.Value ||
                this.sparkSettings.IgnorePaperSensorError.Value != newfrontSettings.IgnorePaperSensorError.Value ||
                this.printCorrectionReceiptSale != (newfrontSettings.PrintCorrectionReceiptSale?.Value ?? true) ||
                this.sparkSettings.PrintCorrectionReceipt.Value != newfrontSettings.PrintCorrectionReceipt.Value ||
                this.sparkSettings.PrintRefundReceipt.Value != newfrontSettings.PrintRefundReceipt.Value ||
                this.sparkSettings.OrderSource.Value != newfrontSettings.OrderSource.Value ||
                this.sparkSettings.PrintCashNumber.Value != newfrontSettings.PrintCashNumber.Value ||
                this.sparkSettings.DoNotPrintZReport.Value != newfrontSettings.DoNotPrintZReport.Value ||
                this.sparkSettings.FiscalRegisterTaxItems.Count != newfrontSettings.FiscalRegisterTaxItems.Count;

            // When the device is Off nothing is restarted, so the new connection values wait for
            // the next Start.
            if (useSettingsWhichRequireRestart && GetDeviceInfo().State == State.On)
            {
                Stop();

                // Settings are swapped between Stop and Start so that Start builds the service
                // from the new port, id and ignore flags.
                _cashRegisterSettings = (CashRegisterSettings)newSettings;
                sparkSettings = newfrontSettings;

                Start();
            }
            else
            {
                _cashRegisterSettings = (CashRegisterSettings)newSettings;
                sparkSettings = newfrontSettings;
            }

            LogInfo($"Device :: '{DeviceName} ({DeviceId})' was setup");

            // Logs the values now in effect, after either branch.
            LogInfo("Device Settings :: " + $"SparkServiceId: '{sparkSettings.SparkServiceId.Value}', " + $"SparkServicePort: '{sparkSettings.SparkServicePort.Value}', " + $"SparkFont0Width: '{sparkSettings.SparkFont0Width.Value}', " + $"SparkFont1Width: '{sparkSettings.SparkFont1Width.Value}', " + $"SparkFont2Size: '{sparkSettings.SparkFont2Size.Value}', " + $"CorrectDateTime: '{sparkSettings.CorrectDateTime.Value}', " + $"Use1084: '{sparkSettings.Use1084.Value}', " + $"UseTextBlocks: '{sparkSettings.UseTextBlocks.Value}', " + $"IgnoreNPESensorError: '{sparkSettings.IgnoreNPESensorError.Value}', " + $"IgnorePaperensorError: '{sparkSettings.IgnorePaperSensorError.Value}', " + $"IgnoreCoverOpenError: '{sparkSettings.IgnoreCoverOpenError.Value}', " + $"DoNotPrintQuantity: '{sparkSettings.DoNotPrintQuantity.Value}', " + $"PrintReportOnOpenShift: '{sparkSettings.PrintReportOnOpenShift.Value}', " + "CorrectionAddress: '" + sparkSettings.CorrectionAddress.Value + "', CorrectionPlace: '" + sparkSettings.CorrectionPlace.Value + "', " + $"PrintTableNumber: '{sparkSettings.PrintTableNumber.Value}', " + $"PrintOrderNumber: '{sparkSettings.PrintOrderNumber.Value}', " + $"PrintCashNumber: '{sparkSettings.PrintCashNumber.Value}', " + $"PrintFullCashierName: '{sparkSettings.PrintFullCashierName.Value}', " + $"PrintCorrectionReceipt: '{sparkSettings.PrintCorrectionReceipt.Value}', " + $"PrintRefundReceipt: '{sparkSettings.PrintRefundReceipt.Value}', " + "OrderSource: " + sparkSettings.OrderSource.Value + "', PrintDiscount: " + sparkSettings.PrintDiscount.Values.First(v => v.IsDefault).Name + "', PrintIncrease: " + sparkSettings.PrintIncrease.Values.First(v => v.IsDefault).Name + "', " + $"DoNotPrintZreport: {sparkSettings.DoNotPrintZReport.Value}");
        }

        /// <summary>
        /// Only logs; nothing is released on the device.
        /// </summary>
        public void RemoveDevice()
        {
            LogInfo($"Device :: '{DeviceName} ({DeviceId})' was removed");
        }

        /// <summary>
        /// Produces one fiscal receipt. It first resolves the order's origin and may turn off paper
        /// printing. It then checks storage state, rejects cancellations, aligns the rounding mode,
        /// cancels a leftover document, sets the cashier and picks the taxation system. Next it
        /// sends SCh, header text, OCh, one AddItem per sale, customer contacts and P1084, ECh,
        /// trailer text and the closing call, and stores fiscal data on the order. A separate loop
        /// then prints with FCh or Print and asks the user to retry on errors.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService)
        {
            return Utils.WatchTimer(() =>
            {
                const String Operation = "DoCheque";

                // === Диагностическая информация для отладки проблемы с OriginName ===
                IOrder iOrder = null;
                // Diagnostic values filled in as the method progresses. The finally block reads
                // them, so their initial texts describe the outcome when an exception stops the
                // run early.
                string originName = null;
                string originInfo = null;
                // Stays false if the order lookup throws; the summary then reports that no origin
                // was obtained instead of using originInfo.
                bool orderOriginResolved = false;
                bool receiptPrinted = false;
                // Replaced once the suppression check runs. The default text is what the summary
                // shows if an exception occurs earlier.
                string originNameSkipResult = $"Ветка проверки настройки печати не пройдена";
                // Each later stage overwrites this with the failure text of the step about to run,
                // so an exception leaves the summary naming that step. Success is reported through
                // receiptPrinted instead.
                string receiptPrintResult = $"Нет: выполнение прервано до команды печати";
                try
                {
                    LogInfo($"Формирование: Вид = Чек; Тип = {GetReceiptTypeName(GetP1054(chequeTask.DocumentType, chequeTask.IsRefund, chequeTask.IsBuy))}; PrintCorrectionReceipt = {printCorrectionReceipt}; PrintCorrectionReceiptSaleSetting = {printCorrectionReceiptSale}; PrintRefundReceipt = {printRefundReceipt}; useFullCashierName = {useFullCashierName}", true, Operation);

                    // TryGetOrderById returns the live order if the host still has it. When it is
                    // null, ResolveReceiptOrigin falls back to the past-order archive, and
                    // originInfo records which source answered.
                    iOrder = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
                    // Используем общий helper resolve для DoCheque/FFD11
                    originName = ResolveReceiptOrigin(iOrder, chequeTask.OrderId, out originInfo);
                    orderOriginResolved = true;

                    LogInfo(originInfo, true, "DoCheque");

                    // 1 requests a paper receipt. It becomes 0 when a refund from a listed origin
                    // is suppressed or the task asks for an electronic receipt only. The value
                    // goes into SChCommand and later decides whether FCh or Print is sent at all.
                    uint isp1057 = 1;
                    bool originListed = false;
                    // Splits the setting on commas, trims each part and drops empty entries: "
                    // Site , Phone,," becomes ["Site", "Phone"].
                    string[] ordersource = orderSourceValue.Split(new char[]
                    {
                        ','
                    }).Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();

                    if (originName != null)
                    {
                        LogInfo($"Order OriginName: " + originName, true, Operation);

                        // Contains uses ordinal string equality here, so "site" does not match a
                        // configured "Site".
                        if (ordersource.Contains(originName))
                        {
                            originListed = true;
                        }
                    }
                    else
                    {
                        LogInfo($"Order OriginName: null", true, Operation);
                    }

                    originNameSkipResult = $"Ветка проверки PrintRefundReceipt пройдена: PrintRefundReceipt = {printRefundReceipt}; OriginName совпадает с настройкой источников = {originListed}; Тип чека подходит для отключения печати = {GetP1054(chequeTask.DocumentType, chequeTask.IsRefund, chequeTask.IsBuy) == 2}";

                    // All three conditions are required: PrintRefundReceipt off, origin listed,
                    // and receipt type 2. A sale, or a refund from an unlisted origin, still
                    // prints.
                    if (!printRefundReceipt && originListed && GetP1054(chequeTask.DocumentType, chequeTask.IsRefund, chequeTask.IsBuy) == 2)
                    {
                        LogInfo("DoCheque: Печать чека возврата прихода = " + printRefundReceipt.ToString() + ". OriginName = " + (originName ?? "<null>"), true, Operation);
                        isp1057 = 0; // Печать чека не требуется
                        receiptPrintResult = $"Нет: печать отключена по настройке PrintRefundReceipt = False, источник заказа совпадает с настройкой и тип чека подходит";
                    }

                    // Called outside the inner try and before any document is opened, so a failing
                    // storage query escapes without the prefixed DeviceException wrapping that the
                    // later steps get.
                    _spark.GetFNSt();
                    decimal discountSum = 0m;
                    decimal increaseSum = 0m;

                    string documentSign = null;
                    uint documentNumber = 0;
                    SparkCommands.CChResult closeCheck = new SparkCommands.CChResult();

                    // The debug dumps run before the cancellation check, so even rejected tasks
                    // are recorded.
                    PluginHelpers.Debug(Log, $"DoCheque ChequeTask: {chequeTask}");
                    if ((chequeTask.Sales != null) && (chequeTask.Sales.Count > 0))
                    {
                        PluginHelpers.Debug(Log, chequeTask.Sales);
                    }

                    // Cancellation is refused before any device command, matching
                    // IsCancellationSupported = false in GetCashRegisterDriverParameters.
                    if (chequeTask.IsCancellation)
                    {
                        throw new DeviceException("Чек аннулирования не поддерживается");
                    }

                    // Reads the current rounding setting so that Setup is sent only when it must
                    // change: a non-zero RoundSum requires RoundToRub, anything else requires
                    // NoRounding. For RoundSum 0.40 on a register set to NoRounding,
                    // Setup(RoundToRub) is sent before the document starts.
                    var checkParams = _spark.RParamCheck();

                    LogInfo($"Checking Spark Params: Round = {checkParams.Round}, CUT = {checkParams.Cut}, Line = {checkParams.Line}, QR = {checkParams.Qr}", true, Operation);
                    if ((chequeTask.RoundSum != null) && (chequeTask.RoundSum != 0))
                    {
                        LogInfo($"Checking task: RoundSum = {chequeTask.RoundSum}: ResultSum = {chequeTask.ResultSum}: fraction = {chequeTask.ResultSum % 1}", true, Operation);
                        if (checkParams.Round != RoundingType.RoundToRub)
                        {
                            _spark.Setup(RoundingType.RoundToRub);
                            LogInfo($"Set RoundingType = {RoundingType.RoundToRub}", true, Operation);
                        }
                    }
                    else if (checkParams.Round != RoundingType.NoRounding)
                    {
                        _spark.Setup(RoundingType.NoRounding);
                        LogInfo($"Set RoundingType = {RoundingType.NoRounding}", true, Operation);
                    }

                    // Everything from here to the fiscal-data save is wrapped, so any failure
                    // surfaces as a DeviceException prefixed with the document-creation error
                    // text.
                    try
                    {

                        // The same DStat == 0 check followed by CancelFD precedes new documents in
                        // DoFfd11Correction and in non-fiscal text printing, so a document left
                        // over from an interrupted run is cancelled first.
                        if ((int)_spark.GetDocStat().DStat == 0)
                        {
                            _spark.CancelFD();
                        }


                        LogInfo($"useFullCashierName: {useFullCashierName}", true, Operation);

                        // The full name comes from the order's cashier when set, otherwise from
                        // the current user, otherwise from the user whose Id equals CashierId. If
                        // none is found, the null user throws on .Name and the catch below falls
                        // back to the short CashierName, so the register still receives a cashier.
                        if (useFullCashierName)
                        {
                            string fullCashierName = "";

                            try
                            {
                                var order = iOrder;
                                if (order != null)
                                {
                                    if (order.Cashier != null)
                                    {
                                        fullCashierName = order.Cashier.GetFullCashierName();
                                        // This branch sends the order cashier's own TaxpayerId;
                                        // the other branches send the task's CashierTaxpayerId.
                                        _spark.SetCashier(fullCashierName, order.Cashier.TaxpayerId);
                                        LogInfo($"Order: {order.Number}, Cashier: {fullCashierName}", true, Operation);
                                    }
                                    else
                                    {
                                        var operationsCurrentUser = PluginContext.Operations.GetCurrentUser();
                                        if (operationsCurrentUser == null)
                                        {
                                            var cashierID = chequeTask.CashierId;
                                            operationsCurrentUser = PluginContext.Operations.GetUsers(false).FirstOrDefault(x => x.Id == cashierID);
                                            LogInfo($" (1.1) Current user = null, get users from chain + chequeTask.CashierId", true, Operation);
                                        }
                                        LogInfo($" (1) PluginContext.Operations.GetCurrentUser(): " + operationsCurrentUser.Name, true, Operation);

                                        fullCashierName = operationsCurrentUser.GetFullCashierName();
                                        LogInfo($"Order: {order.Number}, Cashier: {fullCashierName}", true, Operation);
                                        _spark.SetCashier(fullCashierName, chequeTask.CashierTaxpayerId);
                                    }
                                }
                                else
                                {
                                    var operationsCurrentUser = PluginContext.Operations.GetCurrentUser();
                                    if (operationsCurrentUser == null)
                                    {
                                        var cashierID = chequeTask.CashierId;
                                        operationsCurrentUser = PluginContext.Operations.GetUsers(false).FirstOrDefault(x => x.Id == cashierID);
                                        LogInfo($" (2.1) Current user = null, get users from chain + chequeTask.CashierId", true, Operation);
                                    }
                                    LogInfo($"(2) PluginContext.Operations.GetCurrentUser(): " + operationsCurrentUser.Name, true, Operation);

                                    fullCashierName = operationsCurrentUser.GetFullCashierName();
                                    LogInfo($"Order: null, Cashier: " + fullCashierName, true, Operation);
                                    _spark.SetCashier(fullCashierName, chequeTask.CashierTaxpayerId);
                                }

                            }
                            catch(Exception ex)
                            {
                                LogException(ex);
                                PluginContext.Log.Error($"Error get Cashier in useFullCashierName: " + fullCashierName + " :: using CashierLogin " + chequeTask.CashierName);
                                _spark.SetCashier(chequeTask.CashierName, chequeTask.CashierTaxpayerId);
                                LogInfo($"Cashier: " + chequeTask.CashierName, true, Operation);
                            }
                        }
                        else
                        {
                            _spark.SetCashier(chequeTask.CashierName, chequeTask.CashierTaxpayerId);
                            LogInfo($"Cashier: " + chequeTask.CashierName, true, Operation);
                        }

                        // Both branches compute the same GetP1054 result; they differ only in the
                        // log line recording where the type came from.
                        uint isp1054 = 1;

                        if (chequeTask.DocumentType != null)
                        {
                            isp1054 = GetP1054(chequeTask.DocumentType, chequeTask.IsRefund, chequeTask.IsBuy);
                            LogInfo($"DoCheque: DocumentType in ChequeTask is set to {chequeTask.DocumentType}, use it for p1054", true, Operation);
                        }
                        else
                        {
                            isp1054 = GetP1054(null, chequeTask.IsRefund, chequeTask.IsBuy);
                            LogInfo("DoCheque: DocumentType in ChequeTask is not set, use IsRefund and IsBuy for p1054", true, Operation);
                        }

                        // Collects the taxation-system ids registered in the register: bit n of
                        // P1062 set means id n is available. P1062 = 5 (binary 101) gives [0, 2].
                        List<uint> availableTaxationSystems = new List<uint>();
                        uint taxationSystem = 0; // СНО
                        uint params1062 = currentRegisterData.P1062;

                        if (Utils.GetBit(params1062, 0))
                        {
                            availableTaxationSystems.Add(0);
                        }
                        if (Utils.GetBit(params1062, 1))
                        {
                            availableTaxationSystems.Add(1);
                        }
                        if (Utils.GetBit(params1062, 2))
                        {
                            availableTaxationSystems.Add(2);
                        }
                        if (Utils.GetBit(params1062, 3))
                        {
                            availableTaxationSystems.Add(3);
                        }
                        if (Utils.GetBit(params1062, 4))
                        {
                            availableTaxationSystems.Add(4);
                        }
                        if (Utils.GetBit(params1062, 5))
                        {
                            availableTaxationSystems.Add(5);
                        }

                        // An id from the task must be among the registered ones, otherwise the
                        // receipt is refused before SCh. Without a task id, the register must have
                        // at most one: [0, 2] throws the "not configured" error, [2] uses 2, and
                        // an empty list yields FirstOrDefault's 0.
                        if (chequeTask.TaxationSystem != null)
                        {
                            taxationSystem = (uint)chequeTask.TaxationSystem;

                            if (!availableTaxationSystems.Contains(taxationSystem))
                            {
                                LogInfo($"DoCheque: СНО {taxationSystem} не зарегистрирована в ККТ, проверьте регистрацию ККТ и настройки", true, Operation);
                                throw new DeviceException($"Выбранная СНО не зарегистрирована в ККТ, проверьте регистрацию ККТ и настройки");
                            }
                            else
                            {
                                LogInfo($"DoCheque: используем СНО из настроек: {taxationSystem}", true, Operation);
                            }
                        }
                        else
                        {
                            if (availableTaxationSystems.Count > 1 || availableTaxationSystems == null)
                            {
                                LogInfo($"DoCheque: некорректная настройка СНО, проверьте настройки", true, Operation);
                                throw new DeviceException($"Не настроена СНО, проверьте настройки.");
                            }
                            else
                            {
                                taxationSystem = availableTaxationSystems.FirstOrDefault();
                                LogInfo($"DoCheque: СНО в настройках не Задана, используем СНО из ККТ: {taxationSystem}", true, Operation);
                            }

                        }

                        LogInfo($"DoCheque chequeTask.IsOfdElectronicChequeOnly: {chequeTask.IsOfdElectronicChequeOnly}",true,Operation);

                        // An electronic-only request overrides the earlier choice and turns off
                        // paper printing for this receipt.
                        if (chequeTask.IsOfdElectronicChequeOnly)
                        {
                            isp1057 = 0;
                        }

                        SparkCommands.SChCommand command = new SChCommand(isp1054, taxationSystem, isp1057);
                        // Address and place from the task are sent only when the register holds
                        // none of its own, so registered values take precedence.
                        if (string.IsNullOrEmpty(currentRegisterData.P1009))
                        {
                            command.P1009 = chequeTask.SettlementAddress;
                        }

                        if (string.IsNullOrEmpty(currentRegisterData.P1187))
                        {
                            command.P1187 = chequeTask.SettlementPlace;
                        }

                        // Customer name and code are each added only when present.
                        if (chequeTask.CustomerDetailsInfo != null)
                        {
                            if (!string.IsNullOrEmpty(chequeTask.CustomerDetailsInfo.Name))
                            {
                                command.P1227 = chequeTask.CustomerDetailsInfo.Name;
                            }
                            if (!string.IsNullOrEmpty(chequeTask.CustomerDetailsInfo.Code))
                            {
                                command.P1228 = chequeTask.CustomerDetailsInfo.Code;
                            }
                        }

                        // Text added between SCh and OCh lands in the header, before any item. In
                        // fiscal mode PrintTextInternal opens no non-fiscal document, so its lines
                        // join this fiscal document.
                        _spark.SCh(command);

                        // Without text blocks, the markup is printed line by line. With them, it
                        // is split into blocks, and each block is flagged as first or last; those
                        // flags only affect non-fiscal handling, which is skipped here because
                        // isFiscal is true.
                        if (!string.IsNullOrEmpty(chequeTask.TextBeforeCheque.Markup.ToString()))
                        {
                            var textBeforeCheque = chequeTask.TextBeforeCheque.Markup.ToString();
                            if (!useTextBlocks)
                            {
                                PrintTextInternal(
                                            textBeforeCheque, true);
                            }
                            else
                            {
                                var textBlocks = SplitDocToBlocksByTag(textBeforeCheque).ToList();

                                for (int i = 0; i < textBlocks.Count; i++)
                                {
                                    PrintTextInternal(textBlocks[i],
                                                true,
                                                true,
                                                i == textBlocks.Count - 1,
                                                i == 0);

                                }
                            }
                        }

                        // The order, table and cash number lines each need their setting
                        // explicitly true; an absent setting prints nothing.
                        if ((sparkSettings.PrintOrderNumber != null) && (sparkSettings.PrintOrderNumber.Value == true))
                        {
                            _spark.AddTXT($"Заказ: {chequeTask.OrderNumber}");
                        }

                        if ((sparkSettings.PrintTableNumber != null) && (sparkSettings.PrintTableNumber.Value == true))
                        {
                            _spark.AddTXT($"Стол: {chequeTask.TableNumber}");
                        }

                        if ((sparkSettings.PrintCashNumber != null) && (sparkSettings.PrintCashNumber.Value == true))
                        {
                            // The cash number comes from the first point of sale on the host
                            // terminal.
                            ICashRegisterInfo cashRegisterInfo = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;

                            _spark.AddTXT("Касса: " + cashRegisterInfo.Number);
                        }

                        // OCh comes after all header text; items follow.
                        _spark.OCh();

                        if (chequeTask.Sales != null)
                        {
                            foreach (var sale in chequeTask.Sales)
                            {
                                // Price is rounded to 2 places and amount to 3, half away from
                                // zero, and their rounded product is compared with the task's Sum.
                                decimal salePrice = Math.Round(sale.Price ?? default(decimal), 2, MidpointRounding.AwayFromZero);
                                decimal saleAmount = Math.Round(sale.Amount ?? default(decimal), 3, MidpointRounding.AwayFromZero);
                                decimal saleTotal = Math.Round(salePrice * saleAmount, 2, MidpointRounding.AwayFromZero);

                                // When the product misses Sum, a price is derived as Sum / Amount;
                                // if that still misses, the line is sent as quantity 1 at the full
                                // Sum. Price 10, Amount 1.5, Sum 14.25 gives 9.50, and 9.50 × 1.5
                                // = 14.25, so 9.50 is used. Price 33.33, Amount 3, Sum 100 gives
                                // 33.33 and 99.99 again, so the item goes out as 1 × 100.00.
                                if (saleTotal != sale.Sum)
                                {
                                    LogInfo($"DoCheque AddItem Calculate Real Price", true, Operation);

                                    decimal salePriceNote = Math.Round(sale.Sum.Value / sale.Amount.Value, 2, MidpointRounding.AwayFromZero);
                                    decimal saleTotalNote = Math.Round(salePriceNote * saleAmount, 2, MidpointRounding.AwayFromZero);

                                    if (saleTotalNote == sale.Sum)
                                    {
                                        salePrice = salePriceNote;
                                    }
                                    else
                                    {
                                        saleAmount = decimal.One;
                                        salePrice = Math.Round(sale.Sum.Value, 2, MidpointRounding.AwayFromZero);
                                    }

                                    // Logs the derived price even when the quantity-1 fallback was
                                    // chosen.
                                    LogInfo($"DoCheque AddItem Calculated Price:{salePriceNote}, Quantity:{saleAmount}", true, Operation);

                                }

                                // Both values go to the register in pennies through ToPennies. Sum
                                // is used unrounded, so any digits beyond two are truncated there.
                                uint saleP1079 = ToPennies(salePrice);
                                uint saleP1043 = ToPennies(sale.Sum.Value);

                                LogInfo($"Sale [{sale.Name}]: p1079 = {saleP1079}, p1043 = {saleP1043}, " + "GtinCode = " + sale.GtinCode + ", CommodityCode = " + sale.CommodityCode, true, Operation);

                                // A numeric TaxId on the sale wins; otherwise the tax item is
                                // looked up by its flags and rate.
                                uint isp1199 = (uint)GetVatId(sale);

                                // An unmapped transfer type or item category stops the receipt
                                // with a DeviceException after SCh and OCh have been sent, and the
                                // outer catch re-wraps it.
                                var isp1214 = sale.TransferType.MapTransferTypeToRegister();

                                if (isp1214 == null)
                                {
                                    throw new DeviceException($"Неизвестный признак способа расчета: [{sale.TransferType}]");
                                }

                                var isp1212 = sale.ItemCategory.MapItemCategoryToRegister();

                                if (isp1212 == null)
                                {
                                    throw new DeviceException($"Неизвестный признак предмета расчета: [{sale.ItemCategory}]");
                                }

                                // The unit code comes from the product's measure unit. It is
                                // replaced by Ffd12.Unit whenever FFD 1.2 data is present, even
                                // when that unit is 0.
                                IProduct product = PluginContext.Operations.TryGetProductById(sale.ProductId);

                                int isp2108 = 0;

                                if (product != null)
                                {
                                    isp2108 = product.MeasureUnitToRegister();
                                }

                                if (sale.Ffd12 != null)
                                {
                                    isp2108 = sale.Ffd12.Unit;
                                }

                                uint isp2102 = 0;
                                string CommodityAmount = sale.Amount.ToString();
                                Extensions.GetMarkingDataExtension.MKData MData = new Extensions.GetMarkingDataExtension.MKData();

                                // Marking handling runs only for a known product with a non-empty
                                // marking code. It sends AddItemMark, GetTestReqKM, SaveItemMark
                                // and AddItemMarkA, in that order, before the item's AddItem. An
                                // absent Ffd12 object is caught and logged, and the item is added
                                // without those commands; any other failure stops the receipt.
                                if(product != null)
                                {
                                    LogInfo($"DoCheque, Step 1: Current Product: {product.Name}", true, Operation);
                                    LogInfo($"DoCheque, Step 2: Check [M]", true, Operation);
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(sale.Ffd12.MarkingCode))
                                        {

                                            MData = Extensions.GetMarkingDataExtension.GetMarkingData(sale.Ffd12.MarkingCode);

                                            LogInfo($"DoCheque, Step 3, MarkingCodeData: {sale.Ffd12.MarkingCode}", true, Operation);

                                            // The value sent as tag 2000 is built from the parsed
                                            // tag2000 part, not from the raw code.
                                            string markingCodeHex = Utils.Create2000TagValue(MData.tag2000);
                                            uint markingCodeType = 1;

                                            // Unit and quantity from the marking code override the
                                            // sale's own. A non-zero unit then switches the code
                                            // type from 1 to 2 for AddItemMark and GetTestReqKM.
                                            if (!string.IsNullOrEmpty(MData.tag2108))
                                            {
                                                isp2108 = int.Parse(MData.tag2108);
                                            }
                                            if (!string.IsNullOrEmpty(MData.tag1023))
                                            {
                                                CommodityAmount = MData.tag1023;
                                            }

                                            if (isp2108 != 0)
                                            {
                                                markingCodeType = 2;
                                            }


                                            SparkCommands.AddItemMarkCommand addMark = new AddItemMarkCommand(markingCodeHex, markingCodeType, isp2102, CommodityAmount, isp2108)
                                            {
                                                P2000 = markingCodeHex,
                                                P2003 = markingCodeType,
                                                P1023 = CommodityAmount

                                            };

                                            // p1022 starts from IsFractionalAmount. With unit 0,
                                            // numerator and denominator are used if both are
                                            // given; with neither given, unit 0 forces p1022 true.
                                            // A non-zero unit forces false, and a quantity from
                                            // the marking code also forces false. Unit 0 with
                                            // numerator 1, denominator 2 and no marking quantity
                                            // sends "1" and "2" through SetMeasuredUnit, provided
                                            // isp2108 is also 0.
                                            bool p1022 = sale.Ffd12.IsFractionalAmount.GetValueOrDefault();
                                            var numerator = 1;
                                            var denominator = 1;
                                            if ((sale.Ffd12.Unit == 0) && !(sale.Ffd12.AmountDenominator == null) && !(sale.Ffd12.AmountNumerator == null))
                                            {
                                                numerator = sale.Ffd12.AmountNumerator.Value;
                                                denominator = sale.Ffd12.AmountDenominator.Value;
                                            }
                                            else if ((sale.Ffd12.Unit == 0) && (sale.Ffd12.AmountDenominator == null) && (sale.Ffd12.AmountNumerator == null))
                                            {
                                                p1022 = true;
                                            }
                                            else if (sale.Ffd12.Unit != 0)
                                            {
                                                p1022 = false;
                                            }

                                            if (!string.IsNullOrEmpty(MData.tag1023))
                                            {
                                                p1022 = false;
                                            }


                                            var isp1291 = numerator.ToString();
                                            var isp1293 = denominator.ToString();

                                            if ((p1022) && (isp2108 == 0))
                                            {
                                                addMark.SetMeasuredUnit(isp1291, isp1293);
                                                // addMark already holds its type, so this reset only
                                                // affects the GetTestReqKM command built next.
                                                markingCodeType = 1;
                                            }

                                            _spark.AddItemMark(addMark);

                                            SparkCommands.GetTestReqKMCommand testReqKMCommand = new SparkCommands.GetTestReqKMCommand(markingCodeType.ToString(), CommodityAmount)
                                            {
                                                P1023 = CommodityAmount,
                                                P2003 = markingCodeType.ToString()
                                            };

                                            _spark.GetTestReqKM(testReqKMCommand);

                                            SparkCommands.SaveItemMarkCommand saveMarkCommand = new SparkCommands.SaveItemMarkCommand();

                                            _spark.SaveItemMark(saveMarkCommand);

                                            // The code state sent with tag 2007 comes from two
                                            // facts. Without a unit, a sale gives "1" and a refund
                                            // "3"; with a non-zero unit, a sale gives "2" and a
                                            // refund "4".
                                            string CodeState = "1";

                                            if (chequeTask.IsRefund)
                                            {
                                                CodeState = "3";
                                            }

                                            if (isp2108 != 0)
                                            {
                                                CodeState = "2";
                                                if (chequeTask.IsRefund)
                                                {
                                                    CodeState = "4";
                                                }
                                            }


                                            SparkCommands.AddItemMarkACommand AddMarkCommand = new SparkCommands.AddItemMarkACommand();
                                            AddMarkCommand.SetTag2007(markingCodeHex, CodeState);

                                            _spark.AddItemMarkA(AddMarkCommand);

                                        }
                                    }
                                    catch when (sale.Ffd12 == null)
                                    {
                                        LogInfo($"DoCheque, Step 4: Check [M] Failed, No [M] Found in Product: {product.Name}", true, Operation);
                                    }

                                }

                                // Applied again outside the try. With no marking data this does
                                // nothing.
                                if (!string.IsNullOrEmpty(MData.tag2108))
                                {
                                    isp2108 = int.Parse(MData.tag2108);
                                }

                                // P2108 repeats the unit passed to the constructor; P1212 and
                                // P1214 carry the mapped category and transfer type.
                                AddItemCommand itemCommand = new AddItemCommand(sale.Name, isp2108, saleAmount, saleP1079, saleP1043, isp1199)
                                {
                                    P1212 = (uint)isp1212, //Признак предмета расчета
                                    P1214 = (uint)isp1214, //Признак способа расчета
                                    P2108 = isp2108
                                };

                                // A contractor adds its taxpayer id, with P1222 fixed at "5". Its
                                // phone gets a leading "+" when it lacks one, so "71234567890" is
                                // sent as "+71234567890".
                                if (sale.Contractor != null)
                                {
                                    itemCommand.P1226 = sale.Contractor.TaxpayerId;
                                    itemCommand.P1222 = "5";
                                    if (!string.IsNullOrEmpty(sale.Contractor.Name) || !string.IsNullOrEmpty(sale.Contractor.PhoneNumber))
                                    {
                                        var phoneNumber = string.IsNullOrEmpty(sale.Contractor.PhoneNumber) || sale.Contractor.PhoneNumber.StartsWith("+") ? sale.Contractor.PhoneNumber : sale.Contractor.PhoneNumber.Insert(0, "+");
                                        itemCommand.SetContractor(sale.Contractor.Name, phoneNumber);
                                    }

                                }

                                // The commodity code is split by position. Characters 0–3 are kept
                                // as text, characters 4–15 are parsed as hexadecimal into a long,
                                // and the rest goes through Utils.ConvertHex; "00000000000F" in
                                // positions 4–15 becomes 15. A code shorter than 16 characters
                                // throws in Substring and stops the receipt.
                                if (!string.IsNullOrEmpty(sale.CommodityCode))
                                {
                                    LogInfo($"DoCheque Parsing CommodityCode from: {sale.CommodityCode}", true, Operation);

                                    var markingTypeCode = sale.CommodityCode.Substring(0, 4);
                                    long gtinCode = Convert.ToInt64(sale.CommodityCode.Substring(4, 12), 16);
                                    var commodityCode = Utils.ConvertHex(sale.CommodityCode.Substring(16));

                                    LogInfo($"DoCheque Create1162TagValue markingTypeCode:{markingTypeCode}, gtinCode:{gtinCode}, commodityCode:{commodityCode}", true, Operation);

                                    itemCommand.P1162 = Utils.Create1162TagValue(markingTypeCode, gtinCode, commodityCode);
                                }

                                // The 1260 data is set only when the marking code carried a
                                // tag1262 value.
                                if (!string.IsNullOrEmpty(MData.tag1262))
                                {
                                    itemCommand.Set1260Data(MData.tag1262, MData.tag1263, MData.tag1264, MData.tag1265);
                                }


                                _spark.AddItem(itemCommand);

                                // With "Unit", a non-zero discount prints right after its item. In
                                // every other case the amount is added to discountSum for a
                                // possible total line, so under "Total" a zero-discount item adds
                                // 0.
                                if ((sale.DiscountSum != 0M) && printdiscount == "Unit")
                                {
                                    _spark.AddTXT($"Скидка {sale.DiscountSum}");
                                }
                                else
                                {
                                    discountSum += sale.DiscountSum.Value;
                                }

                                // Same per-item or accumulated choice as for discounts, driven by
                                // printincrease.
                                if ((sale.IncreaseSum != 0M) && printincrease == "Unit")
                                {
                                    _spark.AddTXT($"Надбавка {sale.IncreaseSum}");
                                }
                                else
                                {
                                    increaseSum += sale.IncreaseSum.Value;
                                }
                            }

                            // Phone and e-mail are sent as separate AddDR commands, each only when
                            // present.
                            if (!string.IsNullOrEmpty(chequeTask.OfdPhoneNumber))
                            {
                                SparkCommands.AddDRCommand DrCommand = new SparkCommands.AddDRCommand(chequeTask.OfdPhoneNumber);
                                DrCommand.P1008 = chequeTask.OfdPhoneNumber;
                                _spark.AddDR(DrCommand);
                            }

                            if (!string.IsNullOrEmpty(chequeTask.OfdEmail))
                            {
                                SparkCommands.AddDRCommand DrCommand = new SparkCommands.AddDRCommand(chequeTask.OfdEmail);
                                DrCommand.P1008 = chequeTask.OfdEmail;
                                _spark.AddDR(DrCommand);
                            }

                            // P1084 is "#" + order number + "@" + 1-based positions joined by "/".
                            // P1854 is "#" + department code + cash number + "@" + sale codes
                            // joined by "/". Order 57 with three sales coded A, B, C, department
                            // "D1" and cash 2 gives "#57@1/2/3" and "#D12@A/B/C". Remove(0, 1)
                            // drops the leading separator each loop adds.
                            if (useP1084)
                            {
                                string positions = "";

                                for (Int32 i = 1; i <= chequeTask.Sales.Count; ++i)
                                {
                                    positions = positions + "/" + i.ToString();
                                }

                                string P1084 = "#" + chequeTask.OrderNumber.ToString() + "@" + positions.Remove(0, 1);

                                String codes = "";

                                foreach (ChequeSale sale in chequeTask.Sales)
                                {
                                    codes = codes + "/" + sale.Code;
                                }

                                String depCode = PluginContext.Operations.GetHostRestaurant().DepartmentCode;

                                ICashRegisterInfo cashRegisterInfo = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;

                                String P1854 = "#" + depCode + cashRegisterInfo.Number.ToString() + "@" + codes.Remove(0, 1);

                                SparkCommands.AddDRCommand DrCommand = new SparkCommands.AddDRCommand();
                                DrCommand.SetP1084(P1084, P1854);
                                _spark.AddDR(DrCommand);
                            }
                        }

                        // Card payments are summed; cash comes straight from the task.
                        decimal p1031 = chequeTask.CashPayment;
                        decimal p1081 = 0M;
                        if (chequeTask.CardPayments.Count > 0)
                        {
                            p1081 = chequeTask.CardPayments.Sum(p =>
                            {
                                return p.Sum;
                            });
                        }

                        uint p1023 = printQuantity ? 1u : 0u;
                        decimal discAndIncr = 0M;

                        // A non-zero RoundSum goes to ECh in pennies, so 0.40 becomes 40;
                        // otherwise 0 is sent.
                        if ((chequeTask.RoundSum != null) && (chequeTask.RoundSum != 0M))
                        {
                            discAndIncr = ToPennies(chequeTask.RoundSum.Value);
                        }

                        // All money is passed in pennies; prepayment, credit and consideration
                        // sums fill P1215, P1216 and P1217.
                        SparkCommands.EChCommand closeCommand = new SparkCommands.EChCommand(p1023, discAndIncr, ToPennies(p1031), ToPennies(p1081), "")
                        {
                            P1215 = ToPennies(chequeTask.PrepaymentSum),
                            P1216 = ToPennies(chequeTask.CreditSum),
                            P1217 = ToPennies(chequeTask.ConsiderationSum)
                        };

                        // Total lines print after the last item and before ECh, and only when the
                        // accumulated amount is non-zero.
                        if (printdiscount == "Total" && discountSum != 0M)
                        {
                            _spark.AddTXT($"Скидка {discountSum}");
                        }

                        if (printincrease == "Total" && increaseSum != 0M)
                        {
                            _spark.AddTXT($"Надбавка {increaseSum}");
                        }

                        // ECh is followed by the trailer text, and only then by the closing call
                        // that returns the fiscal values.
                        _spark.ECh(closeCommand);

                        if (!string.IsNullOrEmpty(chequeTask.TextAfterCheque.Markup.ToString()))
                        {
                            var textAfterCheque = chequeTask.TextAfterCheque.Markup.ToString();
                            if (!useTextBlocks)
                            {
                                PrintTextInternal(
                                            textAfterCheque, true);
                            }
                            else
                            {
                                var textBlocks = SplitDocToBlocksByTag(textAfterCheque).ToList();

                                for (int i = 0; i < textBlocks.Count; i++)
                                {
                                    PrintTextInternal(textBlocks[i],
                                                true,
                                                true,
                                                i == textBlocks.Count - 1,
                                                i == 0);

                                }
                            }
                        }

                        // The closing call returns Fd, Fp and the document date and time; GetFNSt
                        // supplies P1041 for the stored record.
                        closeCheck = _spark.CCh();
                        SparkCommands.GetFNStResult fn_state = _spark.GetFNSt();
                        documentNumber = closeCheck.Fd;
                        documentSign = closeCheck.Fp.ToString();
                        // The time loses its last three characters, so an eight-character
                        // "hh:mm:ss" becomes "hh:mm", and it is joined to the date with "T".
                        var fiscalDateTime = closeCheck.DateFd + "T" + closeCheck.TimeFd.Substring(0, (closeCheck.TimeFd.Length - 3));
                        var FN = fn_state.P1041;// Заводской номер ФН

                        LogInfo($"DoCheque End Of Cheque (CCh), FN: {FN}, FD: {documentNumber}, FPD: {documentSign}, fiscalDT: {fiscalDateTime}", true, Operation);

                        // Serialized with its property names as JSON keys and attached to the
                        // order under "FiscalData". Any failure of that save is ignored, because
                        // the fiscal document is already closed by then.
                        FiscalData fiscalData = new FiscalData()
                        {
                            FN = FN,
                            FD = documentNumber.ToString(),
                            FPD = documentSign,
                            FiscalDateTime = fiscalDateTime
                        };

                        try
                        {
                            operationService.AddOrderExternalData("FiscalData", new ExternalDataItem(JsonConvert.SerializeObject(fiscalData), true), operationService.TryGetOrderById(chequeTask.OrderId), operationService.GetDefaultCredentials());
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                        throw new DeviceException("Ошибка оформления фиск. документа: " + ex.Message);
                    }

                    // Paper printing happens after the document is closed. The first attempt sends
                    // FCh, and a printer error switches later attempts to Print. With MustPrint
                    // false the loop is skipped entirely.
                    bool tryPrintAgain = true;
                    var printError = false;
                    if (this.MustPrint)
                    {
                        int count = 1;
                        LogInfo($"DoCheque goto check Close. printError: {printError}, tryPrintAgain: {tryPrintAgain}", true, Operation);
                        while (tryPrintAgain)
                        {
                            LogInfo($"DoCheque tryPrintAgain: {tryPrintAgain}, attempt: {count}", true, Operation);
                            try
                            {
                                // With isp1057 at 0 no paper was requested, so the loop records
                                // the Fp from the closing call and ends after one pass.
                                if (isp1057 != 0)
                                {
                                    LogInfo($"DoCheque IsOfdElectronicChequeOnly: {chequeTask.IsOfdElectronicChequeOnly}", true, Operation);
                                    if (printError)
                                    {
                                        receiptPrintResult = $"Нет: команда Print завершилась ошибкой";
                                        _spark.Print();
                                        receiptPrinted = true;
                                        tryPrintAgain = false;
                                        LogInfo($"DoCheque Print (Print). PrintError {printError}, tryPrintAgain: {tryPrintAgain}", true, Operation);
                                    }
                                    else
                                    {
                                        receiptPrintResult = $"Нет: команда FCh завершилась ошибкой";
                                        SparkCommands.FChResult closeDocResult = _spark.FCh();
                                        receiptPrinted = true;
                                        // The Fp from FCh replaces the value taken from the
                                        // closing call.
                                        documentSign = closeDocResult.Fp.ToString();
                                        tryPrintAgain = false;
                                        LogInfo($"DoCheque Close Check (FCh). PrintError {printError}, tryPrintAgain: {tryPrintAgain}", true, Operation);
                                    }
                                }
                                else
                                {
                                    LogInfo($"DoCheque IsOfdElectronicChequeOnly: {chequeTask.IsOfdElectronicChequeOnly}", true, Operation);
                                    documentSign = closeCheck.Fp.ToString();
                                    tryPrintAgain = false;
                                }
                                count++;
                            }
                            catch (Exception ex)
                            {
                                LogException(ex);
                                // Only a KktRcErrorException with Kktrc from 500 to 600 sets
                                // printError; with npeErrorIgnore on, 506 is excluded. Kktrc 500
                                // makes the next attempt use Print, while any other failure keeps
                                // FCh for the retry.
                                if (ex is KktRcErrorException _ex)
                                {
                                    if (!npeErrorIgnore)
                                    {
                                        if (_ex.Kktrc >= 500 && _ex.Kktrc <= 600)
                                        {
                                            printError = true;
                                        }
                                    }
                                    else
                                    {
                                        if (_ex.Kktrc >= 500 && _ex.Kktrc <= 600 && _ex.Kktrc != 506)
                                        {
                                            printError = true;
                                        }
                                    }
                                }

                                // The message tells the user the fiscal document is already
                                // stored, quoting the number from the closing call.
                                var printErrorMessage = $"{ex.Message}\n\n" + $"Фиск. документ №{documentNumber} оформлен и сохранен в ФН.\n" + "Устраните проблему и снова распечатайте чек.";

                                // The failure result carries current totals, the document sign,
                                // Success false and the message. It is returned only if the user
                                // declines another attempt.
                                var printFailureResult = GetCashRegisterData();
                                printFailureResult.DocumentSign = documentSign;
                                printFailureResult.Success = false;
                                printFailureResult.Message = printErrorMessage;

                                // A yes answer repeats the loop. printError persists, so once set,
                                // every later attempt uses Print.
                                tryPrintAgain = viewManager.ShowYesNoPopup("Ошибка печати ФД", $"{printErrorMessage} + \n\nРаспечатать чек?", null, null);

                                if (!tryPrintAgain)
                                {
                                    return printFailureResult;
                                }
                            }
                        }
                    }

                    LogInfo($"DoCheque Ok", true, Operation);
                    // The success result is fresh register data read after printing.
                    return GetCashRegisterData();
                }
                finally
                {
                    // В любом случае (Ok, return printFailureResult, Exception, early return внутри try) — пишем диагностику.
                    string finalOriginNameResult = !orderOriginResolved ? "iOrder: получение не завершено; OriginName: не получен" : originInfo;
                    // Runs on every exit path, including exceptions. It reports either the
                    // completed driver command or the last receiptPrintResult text.
                    LogInfo($"Итог формирования: Вид = Чек; Тип = {GetReceiptTypeName(GetP1054(chequeTask.DocumentType, chequeTask.IsRefund, chequeTask.IsBuy))}; " + finalOriginNameResult + $"; {originNameSkipResult}; Напечатан = {(receiptPrinted ? "Да (команда драйвера завершена)" : receiptPrintResult)}", true, Operation);
                }
            });
        }

        /// <summary>
        /// Returns the origin name from the live order when there is one. Otherwise it asks for the
        /// past order with the same id and accepts it only if its OrderId matches. Every path fills
        /// orderInfo with the source used or the reason none was found; a lookup exception is
        /// logged and yields null. A found order may still carry a null OriginName.
        /// </summary>
        private string ResolveReceiptOrigin(IOrder order, Guid orderId, out string orderInfo)
        {
            if (order != null)
            {
                orderInfo = $"iOrder = not Null: Order Number = {order.Number}; источник данных = IOrder; OriginName = {order.OriginName ?? "<null>"}";
                return order.OriginName;
            }

            try
            {
                LogInfo($"iOrder = null; поиск PastOrder по task.OrderId = {orderId}", true, "ResolveReceiptOrigin");

                var pastOrder = PluginContext.Operations.GetPastOrder(orderId);
                if (pastOrder != null && pastOrder.OrderId == orderId)
                {
                    orderInfo = $"iOrder = null; источник данных = PastOrder; OrderId = {pastOrder.OrderId}; Order Number = {pastOrder.Number}; OriginName = {pastOrder.OriginName ?? "<null>"}";
                    return pastOrder.OriginName;
                }

                orderInfo = $"iOrder = null; PastOrder по task.OrderId = {orderId} не найден или OrderId не совпадает; невозможно получить OriginName";
            }
            catch (Exception ex)
            {
                orderInfo = $"iOrder = null; ошибка получения PastOrder по task.OrderId = {orderId}; невозможно получить OriginName: {ex.Message}";
                LogException(ex, "ResolveReceiptOrigin");
            }

            return null;
        }

        /// <summary>
        /// Names the four receipt types for log lines; any other value is shown as unknown together
        /// with its number.
        /// </summary>
        private static string GetReceiptTypeName(uint documentType)
        {
            switch (documentType)
            {
                case 1: return "Приход";
                case 2: return "Возврат Прихода";
                case 3: return "Расход";
                case 4: return "Возврат Расхода";
                default: return $"Неизвестный ({documentType})";
            }
        }

        /// <summary>
        /// An absent Vat is passed as 0. That matters only when TaxId is blank and the sale is
        /// taxable, since only then is the rate compared.
        /// </summary>
        private int GetVatId(ChequeSale sale)
        {
            return GetVatId(sale.TaxId, sale.Vat.GetValueOrDefault(), sale.IsTaxable, sale.IsCalculated);
        }

        private int GetVatId(CashRegisterVatData taskVatData)
        {
            return GetVatId(taskVatData.TaxId, taskVatData.TaxPercent, taskVatData.IsTaxable, taskVatData.IsCalculated);
        }

        /// <summary>
        /// A non-blank vatId must parse as an integer and is returned as is. A blank one is looked
        /// up in FiscalRegisterTaxItems by matching IsTaxable and IsCalculated, plus TaxPercent for
        /// taxable sales only. A taxable sale at 20 takes the first taxable item at 20 with the
        /// same IsCalculated and parses its TaxId. No match, or a non-numeric id, throws
        /// DeviceException.
        /// </summary>
        private int GetVatId(string vatId, decimal vatPercent, bool isTaxable, bool isCalculated)
        {
            if (string.IsNullOrWhiteSpace(vatId))
            {
                var taxItem = sparkSettings.FiscalRegisterTaxItems.FirstOrDefault(vatData => vatData.IsTaxable == isTaxable && vatData.IsCalculated == isCalculated && (!isTaxable || vatData.TaxPercent == vatPercent));

                if (taxItem != null)
                {
                    return int.Parse(taxItem.TaxId);
                }
                else
                {
                    LogInfo($"Не найден налог с процентной ставкой: {vatPercent},taxable:{isTaxable}", true, "GetVatId");

                    throw new DeviceException("Не найден налог");
                }
            }

            if (int.TryParse(vatId, out int result))
            {
                return result;
            }

            LogInfo($"Неверный налог со значением: {vatId}", true, "GetVatId");

            throw new DeviceException("Налог не найден");
        }

        /// <summary>
        /// Reads shift statistics, document state, clock, printer state and storage state, and
        /// raises on-screen messages for printer conditions. It returns register totals together
        /// with an expected drawer balance that includes deposits and withdrawals from
        /// SparkContext. Any failure is rethrown as DeviceException with the original message.
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            LogInfo(null, true, "GetCashRegisterData");

            try
            {
                var shstat = _spark.GetShStat(1, 0);
                SparkCommands.GetDocStatResult getDocStatResult = _spark.GetDocStat();
                var date = _spark.GetDt();
                SparkCommands.GetPrnStResult getPrnStResult = _spark.GetPrnSt();

                SparkCommands.GetFNStResult getFnStResult = _spark.GetFNSt();

                // Revenue is income total minus refund total, converted from pennies. A null
                // income total stays null through the subtraction and is later replaced by 0, so
                // refunds alone give 0 rather than a negative amount.
                decimal? cashRegCashSum = FromPennies(shstat.Income?.Total?.Gt);
                if (shstat.Refund?.Total?.Gt != null)
                {
                    cashRegCashSum -= FromPennies(shstat.Refund?.Total?.Gt);
                }

                var shift = (int)shstat.Shift;
                // The serial number is P1013 from the parameters cached at Start, not a value read
                // now.
                var serialNumber = currentRegisterData.P1013;
                var count = shstat.Income?.Count != null ? (int?)shstat.Income?.Count : null;
                var documentNumber = ((int)getDocStatResult.N).ToString();
                var clockCurrent = date.Dt;
                // Kktrc 506 raises a warning, while 500 and 501 raise errors; each message is
                // shown for 30 seconds.
                var showNeedChangeRoll = getPrnStResult.Kktrc == 506;
                var showNoRoll = getPrnStResult.Kktrc == 500;
                var showOpenCover = getPrnStResult.Kktrc == 501;
                string shiftSaleCountForReport = null;

                // The first point of sale's register supplies the number shown in those messages.
                ICashRegisterInfo cashRegisterInfo = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;

                if (showNeedChangeRoll)
                {
                    string warningMessage = $"На Кассе N: '{cashRegisterInfo.Number}' заканчивается бумага";
                    PluginContext.Operations.AddWarningMessage(warningMessage, DeviceName, TimeSpan.FromSeconds(30));
                }

                if (showNoRoll)
                {
                    string warningMessage = $"На Кассе N: '{cashRegisterInfo.Number}' нет бумаги";
                    PluginContext.Operations.AddErrorMessage(warningMessage, DeviceName, TimeSpan.FromSeconds(30));
                }

                if (showOpenCover)
                {
                    string warningMessage = $"На Кассе N: '{cashRegisterInfo.Number}' открыта крышка";
                    PluginContext.Operations.AddErrorMessage(warningMessage, DeviceName, TimeSpan.FromSeconds(30));
                }

                string fiscalStorageNumber = getFnStResult.P1041.ToString();

                // Deposit and withdrawal totals for this shift number. Their difference overwrites
                // devicePayInCashSum, which later status calls read.
                Orders orders = SparkContext.FindCash(shift);

                decimal payIn = orders.PayIn;
                decimal payOut = orders.PayOut;

                if (cashRegCashSum == null)
                {
                    cashRegCashSum = 0M;
                }

                if (orders != null)
                {
                    devicePayInCashSum = orders.PayIn - orders.PayOut;
                }

                // Cash refunds default to 0 when no refund total exists.
                decimal otherRefund = (shstat.Refund?.Total == null) ? 0M : shstat.Refund?.Total?.P1136 ?? 0m;

                decimal? cashInDoc = FromPennies(shstat.Income?.Total?.P1136);

                // Expected drawer cash = cash income + net deposits − cash refunds. Income P1136
                // 150000, net deposits 2000 and refund P1136 10000 give 1500 + 2000 − 100 = 3400.
                // An absent cash income total makes the whole figure null.
                decimal? checkOrderDeposited = cashInDoc + devicePayInCashSum;
                decimal? checkOrderWithdrawn = FromPennies(otherRefund);

                decimal? expectedCashBalanceInCashDrawer = checkOrderDeposited - checkOrderWithdrawn;

                // The sale count comes from the income count and stays null when there is no
                // income data.
                var cashRegisterData = new CashRegisterResult(expectedCashBalanceInCashDrawer, cashRegCashSum, shift, serialNumber, documentNumber, count, null, clockCurrent, shiftSaleCountForReport, fiscalStorageNumber, showNeedChangeRoll);

                return cashRegisterData;
            }
            catch (Exception ex)
            {
                LogException(ex);

                throw new DeviceException(ex.Message);
            }
        }

        /// <summary>
        /// Sets the cashier, then closes the shift when its state is 1 or 9, and otherwise repeats
        /// a pending print. Afterwards it marks the shift closed in SparkContext and prunes stored
        /// records. The shift number is read before closing, so the bookkeeping uses the shift that
        /// was just closed. The returned data is read after the lambda finishes.
        /// </summary>
        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
        {
            Utils.WatchTimer(() =>
            {
                const String Operation = "DoZReport";

                bool printEklzReport = task.PrintCashRegisterTape;

                LogInfo($"DoZReport cashierName: [{cashier.Name}], cashierTaxpayerId: [{cashier.TaxpayerId}], printEklzReport: [{printEklzReport}]", true, Operation);

                SparkCommands.GetShStatResult state;

                // Read outside the try, so a failure here propagates without the DeviceException
                // wrapping.
                state = _spark.GetShStat(1, 0);

                try
                {
                    if (useFullCashierName)
                    {
                        var fullCashierName = cashier.GetFullCashierName();
                        _spark.SetCashier(fullCashierName, cashier.TaxpayerId);
                        LogInfo("ZReport: Full Cashier: " + fullCashierName, true, Operation);
                    }
                    else
                    {
                        _spark.SetCashier(cashier.Name, cashier.TaxpayerId);
                        LogInfo("ZReport: Short Cashier: " + cashier.Name, true, Operation);
                    }


                    SparkCommands.GetShStatResult shiftState = _spark.GetShStat(0, 0);
                    // States 1 and 9 lead to CloseShift here, and the same pair makes
                    // DoOpenSession skip opening. The close prints only when Z printing is on and
                    // MustPrint is true.
                    if (shiftState.State == 1 || shiftState.State == 9)
                    {
                        var needPrint = !doNotPrintZReport;
                        _spark.CloseShift(needPrint && MustPrint);
                    }
                    else
                    {
                        var printerState = _spark.GetPrnSt();

                        // For any other state, a non-zero Previous value from the printer state
                        // leads to a Print call instead of a close.
                        if (printerState.Previous != 0)
                        {
                            _spark.Print();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);

                    throw new DeviceException(ex.Message);
                }

                if (doNotPrintZReport)
                {
                    LogInfo("DoZReport:: Смена закрыта, отчет не напечатан. Печать Z-Отчета отключена.", true, Operation);
                }
                else
                {
                    LogInfo("DoZReport:: Смена закрыта, отчет напечатан", true, Operation);
                }

                // Uses the shift number read before the close.
                SparkContext.UpdateShiftClose((int)state.Shift);
                SparkContext.CleanupOldData(5);
            });

            return GetCashRegisterData();
        }

        /// <summary>
        /// Fills only the requested fields, each group in its own try, so a failed device query is
        /// logged and the other groups still run. Each matching item repeats its group's device
        /// query: asking for SessionStatus and SalesSum reads shift statistics twice. A group also
        /// sets every field it knows, not only the one asked for.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            var status = new CashRegisterStatus();

            Utils.WatchTimer(() =>
            {
                const String Operation = "GetCashRegisterStatus";

                LogInfo("GetCashRegisterStatus", true, Operation);

                var taskDebug = string.Empty;
                if (task.StatusFields != null && task.StatusFields.Count > 0)
                {
                    taskDebug = string.Join(", ", task.StatusFields);
                    taskDebug = "statusFields: [" + taskDebug + "]";
                }

                LogInfo(taskDebug, true, Operation);

                try
                {
                    // A null field list returns an empty status.
                    if (task.StatusFields == null) return status;

                    var answer = string.Empty;
                    foreach (var item in task.StatusFields)
                    {
                        #region 0

                        try
                        {
                            if (item == CashRegisterStatusField.CashRegisterErrorCode)
                            {
                                // Reports the last codes the service saw, without a new device
                                // query.
                                status.ErrorCode = _spark.LastKktrc;
                                answer += $"ErrorCode:[{status.ErrorCode}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 9

                        try
                        {
                            if (item == CashRegisterStatusField.FnResponseCode)
                            {
                                status.FnResponseCode = _spark.LastRc;
                                answer += $"FnResponseCode:[{status.FnResponseCode}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 20

                        try
                        {
                            if (item == CashRegisterStatusField.CurrentKktZNumber)
                            {
                                // CurrentKktZNumber is also handled by the registration group
                                // below; both read P1013 from the cached parameters.
                                status.SerialNumber = currentRegisterData.P1013;
                                answer += $"SerialNumber:[{status.SerialNumber}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 1

                        try
                        {
                            if (item == CashRegisterStatusField.CashRegisterDateTime)
                            {
                                // An unparseable time leaves DateTime.MinValue in
                                // RegisterDateTime.
                                DateTime.TryParse(_spark.GetDt().Dt, out var date);
                                status.RegisterDateTime = date;
                                answer += $"RegisterDateTime:[{status.RegisterDateTime}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 3, 21, 28, 29, 24, 25, 31, 23

                        try
                        {
                            if (item == CashRegisterStatusField.SessionStatus
                                     || item == CashRegisterStatusField.CollectReportEndDate
                                     || item == CashRegisterStatusField.CloseSessionDateTime
                                     || item == CashRegisterStatusField.CashRegisterSumByCheque
                                     || item == CashRegisterStatusField.TotalCashRegisterSumCash
                                     || item == CashRegisterStatusField.CashRegContainsCashSum
                                     || item == CashRegisterStatusField.NonCashPaymentTotalSum
                                     || item == CashRegisterStatusField.ModelExecution)
                            {
                                var shstatus = _spark.GetShStat(1, 0);
                                // State 9 is reported to the host as 2; other states pass through
                                // unchanged.
                                status.SessionStatus = (int)(shstatus.State == 9 ? 2 : shstatus.State);
                                status.SessionNumber = (int?)shstatus.Shift;
                                answer += $"SessionStatus:[{status.SessionStatus}] :: ";
                                answer += $"SessionNumber:[{status.SessionNumber}] :: ";

                                // Cash = income P1136 + net deposits − refund P1136, and non-cash
                                // = income P1138 − refund P1138, all converted from pennies.
                                // Income P1136 50000, deposits 300 and refund P1136 2000 give 500
                                // + 300 − 20 = 780. With no income, cash is just the net deposits
                                // and refunds are not subtracted.
                                if (shstatus.Income != null && shstatus.Income.Count > 0)
                                {
                                    if (shstatus.Refund?.Total?.P1136 == null)
                                    {
                                        status.CashPaymentSum = (double?)FromPennies(shstatus.Income.Total.P1136) +
                                        (double?)devicePayInCashSum;
                                    }
                                    else
                                    {
                                        status.CashPaymentSum = (double?)FromPennies(shstatus.Income.Total.P1136) +
                                        (double?)devicePayInCashSum - (double?)FromPennies(shstatus.Refund.Total.P1136);
                                    }

                                    if (shstatus.Refund?.Total?.P1138 == null)
                                    {
                                        status.NonCashPaymentsSum = (double?)FromPennies(shstatus.Income.Total.P1138);
                                    }
                                    else
                                    {
                                        status.NonCashPaymentsSum = (double?)FromPennies(shstatus.Income.Total.P1138) -
                                        (double?)FromPennies(shstatus.Refund.Total.P1138);
                                    }

                                    status.SalesCount = (int)shstatus.Income.Count;
                                    status.SalesSum = (double?)FromPennies(shstatus.Income.Total.Gt);
                                }
                                else
                                {
                                    status.CashPaymentSum = 0 + (double?)devicePayInCashSum;
                                    status.NonCashPaymentsSum = 0;
                                    status.SalesCount = 0;
                                    status.SalesSum = 0;
                                }

                                answer += $"CashPaymentSum:[{status.CashPaymentSum}] :: ";
                                answer += $"NonCashPaymentsSum:[{status.NonCashPaymentsSum}] :: ";
                                answer += $"SalesCount:[{status.SalesCount}] :: ";
                                answer += $"SalesSum:[{status.SalesSum}] :: ";
                                // Refund count and sum are taken only when at least one refund
                                // exists; otherwise both are 0.
                                if (shstatus.Refund != null && shstatus.Refund.Count > 0)
                                {
                                    status.RefundsCount = (int)shstatus.Refund.Count;
                                    status.RefundsSum = (double?)FromPennies(shstatus.Refund.Total.Gt);
                                }
                                else
                                {
                                    status.RefundsCount = 0;
                                    status.RefundsSum = 0;
                                }

                                answer += $"RefundsCount:[{status.RefundsCount}] :: ";
                                answer += $"RefundsSum:[{status.RefundsSum}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 14, 15, 30, 20, 18

                        try
                        {
                            if (item == CashRegisterStatusField.OfdName ||
                                item == CashRegisterStatusField.OfdSiteUrl ||
                                item == CashRegisterStatusField.KktRegNumber ||
                                item == CashRegisterStatusField.CurrentKktZNumber ||
                                item == CashRegisterStatusField.OfdInn)
                            {
                                // All registration fields come from the cached parameters, so
                                // requesting any one of these five fields fills all of them.
                                status.OfdOrgName = currentRegisterData.P1048;
                                status.OfdSalesAddress = currentRegisterData.P1009;
                                status.RegistrationNumber = currentRegisterData.P1037;
                                status.SerialNumber = currentRegisterData.P1013;
                                status.OfdTaxpayerIdNumber = currentRegisterData.P1018;

                                answer += $"OfdOrgName:[{status.OfdOrgName}] :: ";
                                answer += $"OfdSalesAddress:[{status.OfdSalesAddress}] :: ";
                                answer += $"RegistrationNumber:[{status.RegistrationNumber}] :: ";
                                answer += $"SerialNumber:[{status.SerialNumber}] :: ";
                                answer += $"OfdTaxpayerIdNumber:[{status.OfdTaxpayerIdNumber}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 10, 2

                        try
                        {
                            if (item == CashRegisterStatusField.OfdBufferedDocumentsCount ||
                                item == CashRegisterStatusField.Ffd105OfdExchangeStatus)
                            {
                                SparkCommands.GetOFDStResult ofdStResult = _spark.GetOFDSt();

                                status.OfdBufferedDocuments = (int)ofdStResult.Count;
                                // Any non-zero OFDSt counts as connected.
                                status.IsOfdConnected = ofdStResult.OFDSt != 0;

                                answer += $"OfdBufferedDocuments:[{status.OfdBufferedDocuments}] :: ";
                                answer += $"IsOfdConnected:[{status.IsOfdConnected}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 6 FiscalStorage

                        try
                        {
                            if (item == CashRegisterStatusField.FiscalStorage)
                            {
                                // Storage is assumed present and is marked absent only for an
                                // RcErrorException with Rc 11. Other exceptions reach the outer
                                // catch and leave the value true, without adding it to the log
                                // line.
                                status.FiscalStorage = true;

                                try
                                {
                                    _spark.GetFNSt();
                                }
                                catch (Spark130.FFD12.Plugin.Exceptions.SparkService.RcErrorException ex) when (ex.Rc == 11)
                                {
                                    status.FiscalStorage = false;
                                    LogInfo("CashRegisterStatusField.FiscalStorage: [" + ex.Message + "]", true,
                                        Operation);
                                }

                                answer += $"FiscalStorage:[{status.FiscalStorage}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion 6 FiscalStorage

                        #region 11

                        try
                        {
                            if (item == CashRegisterStatusField.Ffd105LastDocumentNumber)
                            {
                                SparkCommands.GetFNStResult fnst = _spark.GetFNSt();

                                status.OfdDocumentNumber = (int)fnst.Fdn;

                                answer += $"OfdDocumentNumber:[{status.OfdDocumentNumber}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 22

                        try
                        {
                            // The total combines the income total from GetFNStat(2) with the
                            // current shift's income; a shift with no income contributes 0.
                            if (item == CashRegisterStatusField.PreviousSessionDocsCountAndSumTotal)
                            {
                                var fnstat = _spark.GetFNStat(2);
                                var shiftStat = _spark.GetShStat(1, 0);
                                double? cashRegSumBeforePrevShiftCloseSum = shiftStat.Income.Count == 0 ? 0d : (double?)FromPennies(shiftStat.Income.Total.Gt);

                                if (fnstat.Income.Total != null)
                                {
                                    status.SalesSumTotal = (double?)FromPennies(fnstat.Income.Total.Gt) + cashRegSumBeforePrevShiftCloseSum;
                                }
                                else
                                {
                                    status.SalesSumTotal = cashRegSumBeforePrevShiftCloseSum;
                                }

                                answer += $"SalesSumTotal:[{status.SalesSumTotal}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion

                        #region 26, 27

                        try
                        {
                            if (item == CashRegisterStatusField.AnnulmentChequesSum ||
                                item == CashRegisterStatusField.AnnulmentChequesCount)
                            {
                                // Always reported as zero, because DoCheque refuses IsCancellation
                                // tasks.
                                status.CancelSum = 0;
                                status.CancelCount = 0;

                                answer += $"CancelSum:[{status.CancelSum}] :: ";
                                answer += $"CancelCount:[{status.CancelCount}] :: ";
                            }
                        }
                        catch (Exception Ex)
                        {
                            LogException(Ex, Operation);
                        }

                        #endregion
                    }

                    LogInfo(answer, true, Operation);
                }
                catch (Exception ex)
                {
                    LogException(ex);

                    throw new DeviceException(ex.Message);
                }

                return status;

            });

            return status;
        }

        /// <summary>
        /// Sets the cashier and calls GetShStat(1, 1), whereas the status reads use (1, 0). A null
        /// cashier is sent as "Администратор" with an empty taxpayer id. The lambda's result is
        /// discarded and fresh data is read again after it.
        /// </summary>
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            Utils.WatchTimer(() =>
            {
                const String Operation = "DoXReport";

                String cashierName = "";
                String cashierTaxpayerId = "";

                if (cashier == null)
                {
                    cashierName = "Администратор";
                    LogInfo("DoXReport cashierName: [" + cashierName + "], cashierTaxpayerId: [" + cashierTaxpayerId + "]", true, Operation);
                }
                else
                {
                    if (useFullCashierName)
                    {
                        cashierName = cashier.GetFullCashierName();
                    }
                    else
                    {
                        cashierName = cashier.Name;
                    }
                    cashierTaxpayerId = cashier.TaxpayerId;
                    LogInfo("DoXReport cashierName: [" + cashierName + "], cashierTaxpayerId: [" + cashierTaxpayerId + "]", true, Operation);
                }

                try
                {
                    LogInfo("DoXReport Cashier: " + cashierName, true, Operation);
                    _spark.SetCashier(cashierName, cashierTaxpayerId);
                    _spark.GetShStat(1, 1);

                    LogInfo("DoXReport Ok", true, Operation);
                    return GetCashRegisterData();

                }
                catch (Exception ex)
                {
                    LogException(ex);

                    throw new DeviceException(ex.Message);
                }
            });

            return GetCashRegisterData();
        }

        /// <summary>
        /// Converts html sections first, then prints as non-fiscal text, either line by line or in
        /// blocks. The first block cancels a leftover document and the last block closes the
        /// non-fiscal document.
        /// </summary>
        CashRegisterResult ICashRegister.PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager)
        {
            Utils.WatchTimer(() =>
            {
                var textToPrint = task.Document.Markup.ToString();

                // SplitDocToBlocksByTag and PrintTextInternal run the same conversion again, which
                // changes nothing once the html sections are replaced.
                textToPrint = ConvertHtmlPrintBlocks(textToPrint);

                if (!useTextBlocks)
                {
                    PrintTextInternal(
                                textToPrint, false, false, true);
                }
                else
                {
                    var textBlocks = SplitDocToBlocksByTag(textToPrint).ToList();

                    for (int i = 0; i < textBlocks.Count; i++)
                    {
                        PrintTextInternal(textBlocks[i],
                                    false,
                                    true,
                                    i == textBlocks.Count - 1,
                                    i == 0);
                    }
                }
            });

            return GetCashRegisterData();
        }

        /// <summary>
        /// Replaces every html section, bare or wrapped in CDATA, with one htmltext element whose
        /// body is the section's plain text as base64 UTF-8. Base64 keeps "&lt;" out of the
        /// payload, which both the block splitter and PrintTextInternal's "[^&lt;]*" match rely on.
        /// The output tag starts with "&lt;htmltext", where \b after "html" fails, so a second pass
        /// finds nothing to convert.
        /// </summary>
        private string ConvertHtmlPrintBlocks(string markup)
        {
            return Regex.Replace(
                markup,
                @"<html\b[^>]*>\s*<!\[CDATA\[(?<Html>.*?)\]\]>\s*</html>|<html\b[^>]*>(?<Html>.*?)</html>",
                match =>
                {
                    var html = match.Groups["Html"].Value;

                    var fontSizeMatch = Regex.Match(
                        html,
                        @"font-size\s*:\s*(?<Size>\d+(?:\.\d+)?\s*(?:px|pt|em|rem|%)?)",
                        RegexOptions.IgnoreCase);
                    // The font size is only logged; it does not affect the format code.
                    var fontSize = fontSizeMatch.Groups["Size"].Value;

                    var bodyMatch = Regex.Match(
                        html,
                        @"<body\b[^>]*>(?<Body>.*?)</body\s*>",
                        RegexOptions.Singleline | RegexOptions.IgnoreCase);

                    var alignmentMatch = Regex.Match(
                        html,
                        @"text-align\s*:\s*(?<Align>left|center|right)\b",
                        RegexOptions.IgnoreCase);
                    // The format is "06600" plus an alignment digit: left gives 0, right 2, and
                    // center or no text-align 1. The first text-align anywhere in the section
                    // decides.
                    var textAlignment = alignmentMatch.Success
                        ? alignmentMatch.Groups["Align"].Value.ToLowerInvariant()
                        : "center";
                    var fMode = "06600" + (textAlignment == "left" ? "0"
                        : textAlignment == "right" ? "2"
                        : "1");

                    // Body content is used when a body element exists, otherwise the whole
                    // section. Script, style and head contents are then removed.
                    var text = bodyMatch.Success ? bodyMatch.Groups["Body"].Value : html;
                    text = Regex.Replace(
                        text,
                        @"<(script|style|head)\b[^>]*>.*?</\1\s*>",
                        string.Empty,
                        RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    // Line breaks and closing block tags become newlines before all other tags are
                    // stripped; entities are then decoded and the text trimmed. "<p>A &amp;
                    // B</p><p>C</p>" with text-align:right becomes "A & B\nC" under format
                    // "066002".
                    text = Regex.Replace(
                        text,
                        @"<br\s*/?>|</(?:p|div|li|h[1-6])\s*>",
                        "\n",
                        RegexOptions.IgnoreCase);
                    text = Regex.Replace(text, @"<[^>]*>", string.Empty);
                    text = WebUtility.HtmlDecode(text).Trim();

                    LogInfo($"HTML: font-size = {(string.IsNullOrEmpty(fontSize) ? "<не задан>" : fontSize)}; Body = [{text}]; text-align = {textAlignment}; FN = {fMode}", true, "ConvertHtmlPrintBlocks");

                    return $"<htmltext format=\"{fMode}\">"
                        + Convert.ToBase64String(Encoding.UTF8.GetBytes(text))
                        + "</htmltext>";
                },
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Works only on the first doc element; without one, nothing is yielded and nothing prints.
        /// Only recognized elements are kept, so loose text between them is dropped. htmltext,
        /// barcode, qrcode, papercut and bell are yielded alone. Consecutive f0, f1 or f2 lines
        /// merge into one block with a single opening and closing tag, flushed when the font
        /// changes or when adding a line would exceed maxBlockLength.
        /// </summary>
        private IEnumerable<string> SplitDocToBlocksByTag(string docText, int maxBlockLength = 1900)
        {
            docText = ConvertHtmlPrintBlocks(docText);

            var regDoc = Regex.Match(docText, @"<doc([\s\S]*?)<\/doc>");

            if (!regDoc.Success)
            {
                yield break;
            }

            var regComplexOpen = new Regex(@"(<htmltext\b[^>]*>.*?</htmltext>)|(<f\d>.*?<\/f\d>)|(<barcode.*?<\/barcode>)|(<qrcode.*?<\/qrcode>)|(<papercut\s*\/?>)|(<bell\s*\/?>)", RegexOptions.Singleline);
            var complexBlocksStrings = regComplexOpen.Matches(regDoc.Groups[1].Value);

            string currentTagType = null;
            StringBuilder currentBlock = new StringBuilder();

            string firstOpenTag = null;
            string lastCloseTag = null;

            foreach (Match match in complexBlocksStrings)
            {
                string line = match.Value;
                string tagType = null;

                if (line.StartsWith("<htmltext"))
                {
                    tagType = "htmltext";
                }
                else if (line.StartsWith("<f0>"))
                {
                    tagType = "f0";
                }
                else if (line.StartsWith("<f1>"))
                {
                    tagType = "f1";
                }
                else if (line.StartsWith("<f2>"))
                {
                    tagType = "f2";
                }
                else if (line.StartsWith("<barcode"))
                {
                    tagType = "barcode";
                }
                else if (line.StartsWith("<qrcode"))
                {
                    tagType = "qrcode";
                }
                else if (line.StartsWith("<papercut"))
                {
                    tagType = "papercut";
                }
                else if (line.StartsWith("<bell"))
                {
                    tagType = "bell";
                }

                // TEXT block is special, we must send it as is.
                if (tagType == "htmltext" || tagType == "barcode" || tagType == "qrcode" || tagType == "papercut"
                    || tagType == "bell")
                {
                    // A standalone element first flushes the pending font block, so output order
                    // matches the document.
                    if (currentBlock.Length > 0)
                    {
                        if (lastCloseTag != null)
                        {
                            currentBlock.Append(lastCloseTag);
                        }

                        yield return firstOpenTag + currentBlock.ToString();
                        currentBlock.Clear();
                        currentTagType = null;
                        firstOpenTag = null;
                        lastCloseTag = null;
                    }

                    yield return line;
                    continue;
                }

                // If other block type is starts - return current block as string.
                if (currentTagType != null && tagType != currentTagType)
                {
                    if (currentBlock.Length > 0)
                    {
                        if (lastCloseTag != null)
                        {
                            currentBlock.Append(lastCloseTag);
                        }

                        yield return firstOpenTag + currentBlock.ToString();
                        currentBlock.Clear();
                    }

                    // Resetting the tags lets the new font's first line supply its own opening
                    // tag.
                    firstOpenTag = null;
                    lastCloseTag = null;
                }

                // If block size is greater than max - return current block as string.
                if ((currentBlock.Length + line.Length) > maxBlockLength)
                {
                    // A line that would push the block past maxBlockLength starts a new block; a
                    // single line longer than the limit is still kept whole.
                    if (currentBlock.Length > 0)
                    {
                        if (lastCloseTag != null)
                        {
                            currentBlock.Append(lastCloseTag);
                        }

                        yield return firstOpenTag + currentBlock.ToString();
                        currentBlock.Clear();
                    }

                    firstOpenTag = null;
                    lastCloseTag = null;
                }

                // If block size is fit max - add new lines to current block.
                if (tagType == "f0" || tagType == "f1" || tagType == "f2")
                {
                    // The block keeps the first line's opening tag and the last line's closing
                    // tag, and each line's own tags are removed, so "<f0>A</f0>" followed by
                    // "<f0>B</f0>" becomes "<f0>A \nB \n</f0>".
                    if (firstOpenTag == null)
                    {
                        var matchOpenTag = Regex.Match(line, @"<f\d>");
                        if (matchOpenTag.Success)
                        {
                            firstOpenTag = matchOpenTag.Value;
                        }
                    }

                    var matchCloseTag = Regex.Match(line, @"<\/f\d>");
                    if (matchCloseTag.Success)
                    {
                        lastCloseTag = matchCloseTag.Value;
                    }

                    // Remove create tags.
                    line = Regex.Replace(line, @"<f\d>", string.Empty);
                    line = Regex.Replace(line, @"<\/f\d>", "");

                    // Magic for correct print text blocks.
                    if (!string.IsNullOrWhiteSpace(line) && (line.Length <= 56))
                    {
                        // Lines of up to 56 characters lose trailing spaces and gain one space,
                        // and if they are then shorter than 56 a newline is added. "Total   "
                        // becomes "Total \n", while a 56-character line becomes 57 characters
                        // without a newline.
                        line = line.TrimEnd() + " ";
                        
                        if (line.Length < 56)
                        {
                            line += "\n";
                        }
                    }
                }

                currentBlock.Append(line);
                // Remembering the type lets the next line detect a font change.
                currentTagType = tagType;
                tagType = null;
            }

            if (currentBlock.Length > 0)
            {
                if (lastCloseTag != null)
                {
                    currentBlock.Append(lastCloseTag);
                }

                // A final block without a font tag is yielded as collected.
                if (firstOpenTag != null)
                {
                    yield return firstOpenTag + currentBlock.ToString();
                }
                else
                {
                    yield return currentBlock.ToString();
                }
            }
        }

        /// <summary>
        /// Prints one text or block. With isFiscal true, lines join the open fiscal document and no
        /// non-fiscal document is opened or closed. Otherwise the first block cancels an open
        /// document, the first printed line opens a non-fiscal document through SNonFD, and the
        /// last block or a pagecut line closes it with ENonFD. Each line is matched in turn against
        /// skip patterns, htmltext, f0, f1, f2, barcode, qrcode, pulse and pagecut.
        /// </summary>
        private void PrintTextInternal(string text, bool isFiscal, bool textBlockPrint = false,
            bool isLastBlock = false, bool isFirstBlock = true)
        {
            const string Operation = "PrintTextInternal";
            LogInfo($"PrintText text: {text}", true, Operation);

            // The style carries across lines, so a plain line after an f2 line prints with the f2
            // style; it starts as "000000".
            var style = "000000";
            text = ConvertHtmlPrintBlocks(text);

            // Opens at most one non-fiscal document per print job, and is skipped in fiscal mode
            // or when one is already open. SNonFD is sent when DStat is non-zero, and also when
            // GetDocStat throws; the flag is set in both cases.
            Action openNonFiscalDocument = new Action(() =>
            {
                if (isFiscal || _nonFiscalDocumentOpened)
                {
                    return;
                }

                try
                {
                    if ((int)_spark.GetDocStat().DStat != 0)
                    {
                        _spark.SNonFD(0);
                    }

                    _nonFiscalDocumentOpened = true;
                }
                catch
                {
                    _spark.SNonFD(0);
                    _nonFiscalDocumentOpened = true;
                }
            });

            // Closes only a document this class opened, and leaves fiscal documents alone.
            Action closeNonFiscalDocument = new Action(() =>
            {
                if (isFiscal || !_nonFiscalDocumentOpened)
                {
                    return;
                }

                _spark.ENonFD();
                _nonFiscalDocumentOpened = false;
            });

            try
            {
                // Only the first block of a non-fiscal job cancels a document reported with DStat
                // 0, and the flag is cleared because nothing is open afterwards.
                if (!isFiscal
                    && isFirstBlock
                    && (int)_spark.GetDocStat().DStat == 0
                   )
                {
                    _spark.CancelFD();
                    _nonFiscalDocumentOpened = false;
                }

                // With printing disabled, the method returns after that cancellation without
                // opening anything.
                if (!this.MustPrint)
                {
                    return;
                }

                // Regex patterns: lines starting with "<bell" or "<logo" are skipped, as are lines
                // containing any doc tag.
                var skipLinePatterns = new List<String>{
                    @"^\s*<bell",
                    @"^\s*<logo",
                    "<doc>",
                    "</doc",
                    "<doc />",
                };

                // In block mode the whole block is one line, which the [\s\S] patterns below match
                // across newlines; otherwise the text is split on any newline style.
                var lines = textBlockPrint ? new string[] { text } : text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

                // In non-fiscal mode, the first block of every call except one with an empty
                // "<doc />" adds the cash number line first.
                if ((sparkSettings.PrintCashNumber != null) && (sparkSettings.PrintCashNumber.Value == true) && !isFiscal && isFirstBlock && text != "<doc />")
                {
                    ICashRegisterInfo cashRegisterInfo = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;

                    LogInfo($"Print \"Касса\": [{cashRegisterInfo.Number}], Style: {style}", false, Operation);
                    openNonFiscalDocument();

                    _spark.AddTXT("Касса: " + cashRegisterInfo.Number);
                }

                foreach (var line in lines)
                {
                    bool needSkip = false;

                    foreach (String skipLinePattern in skipLinePatterns)
                    {
                        Match skipLineMatch = Regex.Match(line, skipLinePattern);

                        if (skipLineMatch.Success)
                        {
                            needSkip = true;
                            LogInfo("Skip line: [" + line + "]", false, Operation);
                        }
                    }

                    if (needSkip)
                    {
                        continue;
                    }

                    {
                        // Matches only the converted htmltext form, with format 066000, 066001 or
                        // 066002 and a payload without "<".
                        var htmlMatch = Regex.Match(line, @"^\s*<htmltext format=""(?<Format>06600[012])"">(?<Text>[^<]*)</htmltext>\s*$");

                        if (htmlMatch.Success)
                        {
                            var htmlText = Encoding.UTF8.GetString(Convert.FromBase64String(htmlMatch.Groups["Text"].Value));

                            openNonFiscalDocument();

                            // The decoded text is sent in pieces of at most 2000 characters, all
                            // with the same format; 4500 characters go as 0–1999, 2000–3999 and
                            // 4000–4499.
                            for (int partStart = 0; partStart < htmlText.Length; partStart += 2000)
                            {
                                _spark.AddTXT(htmlText.Substring(partStart, Math.Min(2000, htmlText.Length - partStart)), htmlMatch.Groups["Format"].Value);
                            }

                            continue;
                        }
                    }

                    string regPattern = @"^\s*<f0>(?<Line>.*)</f0>$";
                    if (textBlockPrint)
                    {
                        regPattern = @"^\s*<f0>(?<Line>[\s\S]*?)</f0>$";
                    }
                    var matchF0 = Regex.Match(line, regPattern);

                    if (matchF0.Success)
                    {
                        style = "000200";
                        LogInfo("Print f0 line: [" + matchF0.Groups["Line"].Value + $"], Style: {style}", false, Operation);
                        openNonFiscalDocument();

                        _spark.AddTXT(matchF0.Groups["Line"].Value, style);
                        continue;
                    }

                    regPattern = @"^\s*<f1>(?<Line>.*)</f1>$";
                    if (textBlockPrint)
                    {
                        regPattern = @"^\s*<f1>(?<Line>[\s\S]*?)</f1>$";
                    }
                    var matchF1 = Regex.Match(line, regPattern);

                    if (matchF1.Success)
                    {
                        // An f1 line containing OPENCD opens the drawer instead of printing.
                        if (matchF1.Groups["Line"].Value.Contains("OPENCD"))
                        {
                            LogInfo("Open drawer (Emulation).", false, Operation);
                            _spark.OpenCdrw();
                        }
                        else
                        {
                            style = "000100";
                            LogInfo("Print f1 line: [" + matchF1.Groups["Line"].Value + $"], Style: {style}", false, Operation);
                            openNonFiscalDocument();

                            _spark.AddTXT(matchF1.Groups["Line"].Value, style);
                        }

                        continue;
                    }

                    regPattern = @"^\s*<f2>(?<Line>.*)</f2>$";
                    if (textBlockPrint)
                    {
                        regPattern = @"^\s*<f2>(?<Line>[\s\S]*?)</f2>$";
                    }
                    var matchF2 = Regex.Match(line, regPattern);

                    if (matchF2.Success)
                    {
                        // Font size n from 1 to 8 gives style "0nn000"; any other value, or none,
                        // gives size 4's "044000". The same size picks Font2Width in
                        // GetCashRegisterDriverParameters.
                        var fontSize = sparkSettings.SparkFont2Size.Value;

                        if (fontSize != null)
                        {
                            switch (fontSize)
                            {
                                case 1:
                                    style = "011000";
                                    break;
                                case 2:
                                    style = "022000";
                                    break;
                                case 3:
                                    style = "033000";
                                    break;
                                case 4:
                                    style = "044000";
                                    break;
                                case 5:
                                    style = "055000";
                                    break;
                                case 6:
                                    style = "066000";
                                    break;
                                case 7:
                                    style = "077000";
                                    break;
                                case 8:
                                    style = "088000";
                                    break;
                                default:
                                    style = "044000";
                                    break;
                            }
                        }
                        else
                        {
                            style = "044000";
                        }

                        LogInfo("Print f2 line: [" + matchF2.Groups["Line"].Value + $"], Style: {style}", false, Operation);
                        openNonFiscalDocument();

                        _spark.AddTXT(matchF2.Groups["Line"].Value, style);
                        continue;
                    }

                    regPattern = @"^\s*<barcode>(?<Data>.*)</barcode>$";
                    var matchBarcode = Regex.Match(line, regPattern);
                    if (matchBarcode.Success)
                    {
                        var data = matchBarcode.Groups["Data"].Value;
                        LogInfo("Barcode data: [" + data + "]", false, Operation);

                        openNonFiscalDocument();

                        // Barcode data goes to AddEAN13 with a fixed second argument of 50.
                        _spark.AddEAN13(data, 50);

                        continue;
                    }

                    regPattern = @"^\s*<qrcode size=""(?<Size>.*)"">(?<Data>.*)</qrcode>$";
                    var matchQrCodeWithSize = Regex.Match(line, regPattern);
                    if (matchQrCodeWithSize.Success)
                    {
                        var data = matchQrCodeWithSize.Groups["Data"].Value;
                        LogInfo("QR code data: [" + data + "]", false, Operation);

                        openNonFiscalDocument();

                        var size = matchQrCodeWithSize.Groups["Size"].Value;
                        uint sizeSpark;
                        // small gives 1, normal 3 and large 4; any other size gives 3, the same
                        // value a qrcode without a size uses.
                        switch (size)
                        {
                            case "small":
                                sizeSpark = 1;
                                break;
                            case "normal":
                                sizeSpark = 3;
                                break;
                            case "large":
                                sizeSpark = 4;
                                break;
                            default:
                                sizeSpark = 3;
                                break;
                        }

                        _spark.AddQR(data, 100, sizeSpark, 1, null);

                        continue;
                    }

                    regPattern = @"^\s*<qrcode>(?<Data>.*)</qrcode>$";
                    var matchQrCode = Regex.Match(line, regPattern);
                    if (matchQrCode.Success)
                    {
                        var data = matchQrCode.Groups["Data"].Value;
                        LogInfo("QR code data: [" + data + "]", false, Operation);

                        openNonFiscalDocument();

                        _spark.AddQR(data, 100, 3, 1, null);

                        continue;
                    }

                    // A pulse line opens the drawer and prints nothing.
                    regPattern = @"^\s*<pulse";
                    var match = Regex.Match(line, regPattern);
                    if (match.Success)
                    {
                        LogInfo("Open drawer.", false, Operation);
                        _spark.OpenCdrw();

                        continue;
                    }

                    regPattern = @"^\s*<pagecut";
                    match = Regex.Match(line, regPattern);
                    if (match.Success)
                    {
                        // In non-fiscal mode a pagecut line closes the non-fiscal document, and
                        // the next printed line opens a new one.
                        if (!isFiscal)
                        {
                            LogInfo("Cut paper.", false, Operation);

                            closeNonFiscalDocument();
                        }
                        continue;
                    }


                    // Другие строки
                    LogInfo("Print simple line: [" + line + "], Style: $" + style, false, Operation);
                    openNonFiscalDocument();

                    _spark.AddTXT(line, style);

                }

                // Only the last block closes the document, so earlier blocks of the same job keep
                // adding to it.
                if (lines.Length > 0 && !isFiscal && isLastBlock)
                {
                    closeNonFiscalDocument();

                    LogInfo("Text printed.", true, Operation);
                }

            }
            catch (Exception Ex)
            {
                // Any failure is rethrown as DeviceException. _nonFiscalDocumentOpened keeps its
                // value until a later first block cancels a leftover document and clears it.
                LogException(Ex);

                throw new DeviceException(Ex.Message);
            }

            LogInfo("PrintText Ok", true, Operation);
        }

        /// <summary>
        /// Returns current data without any command when GetShStat reports state 1 or 9. Otherwise
        /// it sets the cashier and opens the shift, printing the opening report only when
        /// PrintReportOnOpenShift and MustPrint are both true. An RcErrorException with Rc 20 is
        /// logged and the method still returns current data; other errors become DeviceException.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            const String Operation = "DoOpenSession";
            LogInfo("DoOpenSession cashierName: [" + cashier.Name + "], cashierTaxpayerId: [" + cashier.TaxpayerId + "]", true, Operation);

            try
            {
                SparkCommands.GetShStatResult result = _spark.GetShStat(1, 0);
                if (result.State == 1 || result.State == 9)
                {
                    return GetCashRegisterData();
                }

                if (useFullCashierName)
                {
                    var fullCashierName = cashier.GetFullCashierName();
                    _spark.SetCashier(fullCashierName, cashier.TaxpayerId);
                    LogInfo("DoOpenSession: Full Cashier: " + fullCashierName, true, Operation);
                }
                else
                {
                    _spark.SetCashier(cashier.Name, cashier.TaxpayerId);
                    LogInfo("DoOpenSession: Short Cashier: " + cashier.Name, true, Operation);
                }

                var needPrint = sparkSettings.PrintReportOnOpenShift.Value;
                _spark.OpenShift(needPrint && this.MustPrint);

                LogInfo("Session opened.", true, Operation);
                return GetCashRegisterData();

            }
            catch (RcErrorException exx)
            {
                LogException(exx);

                if (exx.Rc != 20)
                {
                    throw new DeviceException(exx.Message);
                }
            }
            catch (Exception Ex)
            {
                LogException(Ex);

                throw new DeviceException(Ex.Message);
            }

            LogInfo("DoOpenSession Ok", true, Operation);
            return GetCashRegisterData();
        }

        /// <summary>
        /// No deposit command is sent to the device. The amount is recorded through SparkContext
        /// for the current shift, and devicePayInCashSum is recomputed from the inserted record.
        /// </summary>
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            const String Operation = "DoPayIn";

            LogInfo($"DoPayIn not supported in Device; sum: [{task.Sum}], cashierId: [{cashier.Id}]", true, Operation);

            SparkCommands.GetShStatResult result = _spark.GetShStat(1, 0);
            decimal totalPayInSum;

            decimal? cashRegCashSum = FromPennies(result.Income?.Total?.Gt);

            if (result.Refund?.Total?.Gt != null)
            {
                cashRegCashSum -= FromPennies(result.Refund?.Total?.Gt);
            }

            var shift = (int)result.Shift;
            // Shift number 0 is stored with the expired flag set.
            var expired = (shift == 0);
            Orders orders = SparkContext.FindCash(shift);

            decimal payIn = orders.PayIn;
            decimal payOut = orders.PayOut;

            if (cashRegCashSum == null)
            {
                cashRegCashSum = 0M;
            }

            if (orders != null)
            {
                // The running total passed to InsertOrder is previous deposits + this deposit −
                // previous withdrawals + revenue. Deposits 1000, withdrawals 200, revenue 5000 and
                // a new deposit of 300 give 6100.
                totalPayInSum = orders.PayIn + task.Sum - orders.PayOut + cashRegCashSum.Value;
            }
            else
            {
                totalPayInSum = task.Sum;
            }

            // Cash income from the shift statistics, in rubles, or 0 when absent.
            var totalSum = FromPennies(result.Income?.Total?.P1136);
            if (totalSum == null) totalSum = 0;

            var order = SparkContext.InsertOrder(shift, expired, task.Sum, 0, totalPayInSum, totalSum, null);

            LogInfo($"Order added: id={order.Id}, payIn={order.PayIn}", true, Operation);

            LogInfo($"PayIn sum: [{task.Sum}], TotalPayInSum: [{totalPayInSum}]", true, Operation);

            // Subtracting the same revenue figure from the new record's TotalPayIn leaves the net
            // deposit amount that status calls read.
            devicePayInCashSum = order.TotalPayIn - cashRegCashSum.Value;

            return GetCashRegisterData();
        }

        /// <summary>
        /// Mirrors DoPayIn, with the amount recorded as a withdrawal and subtracted from the
        /// running total.
        /// </summary>
        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            const String Operation = "DoPayOut";

            LogInfo($"DoPayOut not supported in Device; sum: [{task.Sum}], cashierId: [{cashier.Id}]", true, Operation);

            SparkCommands.GetShStatResult result = _spark.GetShStat(1, 0);
            decimal totalPayInSum;

            decimal? cashRegCashSum = FromPennies(result.Income?.Total?.Gt);

            if (result.Refund?.Total?.Gt != null)
            {
                cashRegCashSum -= FromPennies(result.Refund?.Total?.Gt);
            }

            var shift = (int)result.Shift;
            var expired = (shift == 0);
            Orders orders = SparkContext.FindCash(shift);

            decimal payIn = orders.PayIn;
            decimal payOut = orders.PayOut;

            if (cashRegCashSum == null)
            {
                cashRegCashSum = 0M;
            }

            if (orders != null)
            {
                // Deposits 1000, withdrawals 200, revenue 5000 and a new withdrawal of 300 give
                // 5500.
                totalPayInSum = orders.PayIn - orders.PayOut - task.Sum + cashRegCashSum.Value;
            }
            else
            {
                totalPayInSum = task.Sum;
            }

            var totalSum = FromPennies(result.Income?.Total?.P1136);
            if (totalSum == null) totalSum = 0M;

            var order = SparkContext.InsertOrder(shift, expired, 0, task.Sum, totalPayInSum, totalSum, null);

            LogInfo($"Order added: id={order.Id}, payIn={order.PayIn}", true, Operation);
            LogInfo($"PayIn Out: [{task.Sum}], TotalPayInSum: [{totalPayInSum}]", true, Operation);

            devicePayInCashSum = order.TotalPayIn - cashRegCashSum.Value;

            LogInfo($"PayOut sum: [{task.Sum}], TotalPayInSum: [{devicePayInCashSum}]", true, Operation);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Sends the drawer command directly; errors are not wrapped.
        /// </summary>
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            const String Operation = "OpenDrawer";

            LogInfo("OpenDrawer", true, Operation);

            _spark.OpenCdrw();

            LogInfo("OpenDrawer Ok", true, Operation);
        }

        /// <summary>
        /// Drawer 1 is reported as open; 0 and any other value are reported as closed. Errors
        /// become DeviceException.
        /// </summary>
        public bool IsDrawerOpened()
        {
            const String Operation = "IsDrawerOpened";

            LogInfo("IsDrawerOpened", true, Operation);

            try
            {
                SparkCommands.CntrlCdrwResult res = _spark.CntrlCdrw();

                if (res.Drawer == 0)
                {
                    LogInfo("IsDrawerOpened Ok - True", true, Operation);
                    return false;
                }
                if (res.Drawer == 1)
                {
                    LogInfo("IsDrawerOpened NotOk - False", true, Operation);
                    return true;
                }

                LogInfo("IsDrawerOpened Unknown - True", true, Operation);
                return false;

            }
            catch (Exception ex)
            {
                LogException(ex);

                throw new DeviceException(ex.Message);
            }
        }

        /// <summary>
        /// The command codes listed here must match the strings DirectIo compares against.
        /// </summary>
        public QueryInfoResult GetQueryInfo()
        {
            const String Operation = "GetQueryInfo";

            LogInfo("GetQueryInfo", true, Operation);

            try
            {
                var supportedCommands = new List<SupportedCommand>();

                supportedCommands.Add(new SupportedCommand("GetTimeCommand", "Получить время и дату ККТ"));

                supportedCommands.Add(new SupportedCommand("PrintLastFdCommand", "Печать последнего ФД из архива"));

                supportedCommands.Add(new SupportedCommand("CRep", "Отчет о состоянии расчетов"));

                supportedCommands.Add(new SupportedCommand("CancelFD", "Отменить ЧЕК в ККТ"));

                LogInfo($"GetQueryInfo Ok", true, Operation);

                return new QueryInfoResult(supportedCommands, false);
            }
            catch (Exception ex)
            {
                LogException(ex);

                throw new DeviceException(ex.Message);
            }
        }

        /// <summary>
        /// Dispatches on the command code; an unknown code returns the empty result created above.
        /// </summary>
        DirectIoResult ICashRegister.DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager)
        {
            const String Operation = "DirectIo";

            LogInfo("DirectIo Command: " + task.CommandCode, true, Operation);

            Dictionary<string, string> answer = new Dictionary<string, string>();
            DirectIoResult result = new DirectIoResult();
            try
            {
                if (task.CommandCode == "PrintLastFdCommand")
                {
                    SparkCommands.GetFNStResult stResult = _spark.GetFNSt();
                    // The last document number from GetFNSt is passed to GetFDocFull. The reply is
                    // not inspected, and the returned document only reports that number.
                    _spark.GetFDocFull(stResult.Fdn);

                    LogInfo($"DirectIo PrintLastFdCommand Ok", true, Operation);

                    var document = new XElement("doc", new XElement("center", $"Фискальный документ {stResult.Fdn} напечатан"));
                    result.Document = document;
                    result.ResultData = answer;
                    return result;
                }
                else if (task.CommandCode == "GetTimeCommand")
                {
                    SparkCommands.GetDtResult date = _spark.GetDt();
                    LogInfo($"DirectIo GetTimeCommand Ok", true, Operation);

                    // Both the Latin T and the Cyrillic Т date separators are replaced with a
                    // space for display.
                    var document = new XElement("doc", new XElement("center", "ДАТА: ", date.Dt.Replace("T", " ").Replace("Т", " ")));

                    answer = new Dictionary<string, string>()
                    {
                        { "Дата/Время ККТ", "Дата/Время ККТ " + date.Dt.Replace("T", " ").Replace("Т", " ") }
                    };

                    result.Document = document;
                    result.ResultData = answer;
                    return result;
                }
                else if (task.CommandCode == "CancelFD")
                {
                    var cancelFD = _spark.CancelFD();
                    _nonFiscalDocumentOpened = false;
                    LogInfo($"DirectIo CancelFD Ok", true, Operation);

                    var data = new Dictionary<string, string>
                    {
                        {"Message", "CancelFD"}
                    };

                    var document = new XElement("doc", new XElement("center", $"Чек отменен. Код ответа ККТ: {cancelFD.Rc}"));

                    return new DirectIoResult
                    {
                        ResultData = data,
                        Document = document
                    };
                }
                else if (task.CommandCode == "CRep")
                {
                    // CRep is called with true, and the returned Fd goes into the confirmation
                    // text.
                    var cRep = _spark.CRep(true);
                    LogInfo($"DirectIo CRep Ok", true, Operation);

                    var data = new Dictionary<string, string>
                    {
                        {"Message", "CRep" }
                    };


                    var document = new XElement("doc", new XElement("center", $"Отчет о состоянии расчетов напечатан. ФД N: {cRep.Fd}"));

                    return new DirectIoResult
                    {
                        ResultData = data,
                        Document = document
                    };
                }
            }
            catch (Exception ex)
            {
                LogException(ex);

                throw new DeviceException(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Only logs the bill and returns current data; nothing is printed, in line with
        /// IsBillTaskSupported = false.
        /// </summary>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            const String Operation = "DoBillCheque";

            LogInfo($"Bill: {billTask}", true, Operation);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Builds a correction receipt shaped like DoCheque: origin lookup and optional print
        /// suppression, leftover-document cancellation, cashier, taxation system, SCorB with a
        /// P1174 tag, items with optional marking commands, contacts and P1192, then ECorB. ECorB's
        /// Fp becomes DocumentSign. Unlike DoCheque, address and place fall back to the correction
        /// settings, there is no separate print loop, and a marking failure stops the whole
        /// correction.
        /// </summary>
        CashRegisterResult IFfdCashRegister.DoFfd11Correction(Ffd11CorrectionTask task, IUser cashier, IViewManager viewManager)
        {
            return Utils.WatchTimer(() =>
            {
                const String Operation = "DoFfd11Correction";
                IOrder iOrder = null;
                string originName = null;
                string originInfo = null;
                bool orderOriginResolved = false;
                bool receiptPrinted = false;
                string originNameSkipResult = $"Ветка проверки настройки печати не пройдена";
                string receiptPrintResult = $"Нет: выполнение прервано до команды печати";

                try
                {
                    LogInfo($"Формирование: Вид = Чек Коррекции; Тип = {GetReceiptTypeName(GetP1054(task.DocumentType, task.IsRefund, task.IsBuy))}; PrintCorrectionReceipt = {printCorrectionReceipt}; PrintCorrectionReceiptSaleSetting = {printCorrectionReceiptSale}; PrintRefundReceipt = {printRefundReceipt}; useFullCashierName = {useFullCashierName}", true, Operation);

                    iOrder = PluginContext.Operations.TryGetOrderById(task.OrderId);
                    // Используем общий helper resolve для DoCheque/FFD11
                    originName = ResolveReceiptOrigin(iOrder, task.OrderId, out originInfo);
                    orderOriginResolved = true;

                    LogInfo(originInfo, true, Operation);

                    LogInfo($"Correction FFD 1.1/1.2: {task}", true, Operation);

                    try
                    {
                        bool originListed = false;
                        string[] ordersource = orderSourceValue.Split(new char[]
                        {
                            ','
                        }).Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();

                        if (originName != null)
                        {
                            LogInfo($"Order OriginName: " + originName, true, Operation);

                            if (ordersource.Contains(originName))
                            {
                                originListed = true;
                            }
                        }
                        else
                        {
                            LogInfo($"Order OriginName: null", true, Operation);
                        }

                        uint isp1057 = 1;

                        // Same leftover-document cancellation as in DoCheque.
                        var stateDocOld = _spark.GetDocStat();
                        if ((int)stateDocOld.DStat == 0)
                        {
                            _spark.CancelFD();
                        }

                        // The cashier comes from the parameter, not from the order.
                        if (useFullCashierName)
                        {
                            var fullCashierName = cashier.GetFullCashierName();
                            _spark.SetCashier(fullCashierName, cashier.TaxpayerId);
                            LogInfo("DoFfd11Correction: Full Cashier: " + fullCashierName, true, Operation);
                        }
                        else
                        {
                            _spark.SetCashier(cashier.Name, cashier.TaxpayerId);
                            LogInfo("DoFfd11Correction: Short Cashier: " + cashier.Name, true, Operation);
                        }

                        var isp1054 = GetP1054(task.DocumentType, task.IsRefund, task.IsBuy);
                        uint taxationSystem = 0;

                        {
                            // Same taxation-system rules as DoCheque: bit n of P1062 means id n is
                            // registered. A task value must be registered; otherwise at most one
                            // registered id is accepted, and an empty list gives 0.
                            List<uint> availableTaxationSystems = new List<uint>();
                            uint params1062 = currentRegisterData.P1062;

                            if (Utils.GetBit(params1062, 0))
                            {
                                availableTaxationSystems.Add(0);
                            }
                            if (Utils.GetBit(params1062, 1))
                            {
                                availableTaxationSystems.Add(1);
                            }
                            if (Utils.GetBit(params1062, 2))
                            {
                                availableTaxationSystems.Add(2);
                            }
                            if (Utils.GetBit(params1062, 3))
                            {
                                availableTaxationSystems.Add(3);
                            }
                            if (Utils.GetBit(params1062, 4))
                            {
                                availableTaxationSystems.Add(4);
                            }
                            if (Utils.GetBit(params1062, 5))
                            {
                                availableTaxationSystems.Add(5);
                            }

                            if (task.TaxationSystem != null)
                            {
                                taxationSystem = (uint)task.TaxationSystem;
                                if (!availableTaxationSystems.Contains(taxationSystem))
                                {
                                    LogInfo($"DoFfd11Correction: СНО {taxationSystem} не зарегистрирована в ККТ, проверьте регистрацию ККТ и настройки", true, "DoFfd11Correction");
                                    throw new DeviceException($"Выбранная СНО не зарегистрирована в ККТ, проверьте регистрацию ККТ и настройки");
                                }
                                else
                                {
                                    LogInfo($"DoFfd11Correction: используем СНО из настроек: {taxationSystem}", true, "DoFfd11Correction");
                                }
                            }
                            else
                            {
                                if (availableTaxationSystems.Count > 1 || availableTaxationSystems == null)
                                {
                                    LogInfo($"DoFfd11Correction: некорректная настройка СНО, проверьте настройки", true, "DoFfd11Correction");
                                    throw new DeviceException($"Не настроена СНО, проверьте настройки.");
                                }
                                else
                                {
                                    taxationSystem = availableTaxationSystems.FirstOrDefault();
                                    LogInfo($"DoFfd11Correction: СНО в настройках не задана, используем СНО из ККТ: {taxationSystem}", true, "DoFfd11Correction");
                                }

                            }

                        }

                        var typerecalc = (uint)task.CorrectionReason;
                        // DateTime.Parse uses the current culture and the date is then sent as
                        // yyyy-MM-dd. An unparseable date stops the correction with a
                        // DeviceException.
                        var doctime = DateTime.Parse(task.DocumentDate);

                        // Debug diagnostic only: do not affect correction logic.
                        if (originName != null)
                        {
                            LogInfo($"Order OriginName: " + originName, true, Operation);
                        }
                        else
                        {
                            LogInfo($"Order OriginName: null", true, Operation);
                        }

                        originNameSkipResult = $"Ветка проверки настроек печати коррекции пройдена: PrintCorrectionReceipt = {printCorrectionReceipt}; " +
                            $"PrintCorrectionReceiptSaleSetting = {printCorrectionReceiptSale}; OriginName совпадает с настройкой источников = {originListed}; " +
                            $"Тип чека подходит для PrintCorrectionReceipt = {GetP1054(task.DocumentType, task.IsRefund, task.IsBuy) == 2}; " +
                            $"Тип чека подходит для PrintCorrectionReceiptSaleSetting = {GetP1054(task.DocumentType, task.IsRefund, task.IsBuy) == 1}";

                        // Suppression needs a listed origin plus either type 2 with
                        // PrintCorrectionReceipt off, or type 1 with PrintCorrectionReceiptSale
                        // off. Other types keep isp1057 at 1.
                        if (originListed)
                        {
                            if ((!printCorrectionReceipt && GetP1054(task.DocumentType, task.IsRefund, task.IsBuy) == 2)
                                || (!printCorrectionReceiptSale && GetP1054(task.DocumentType, task.IsRefund, task.IsBuy) == 1))
                            {
                                var suppressingSetting = GetP1054(task.DocumentType, task.IsRefund, task.IsBuy) == 1 ? "PrintCorrectionReceiptSaleSetting" : "PrintCorrectionReceipt";

                                isp1057 = 0; // Печать чека не требуется
                                receiptPrintResult = $"Нет: печать отключена по настройке {suppressingSetting} = False, источник заказа совпадает с настройкой и тип чека подходит";
                                LogInfo("DoFfd11Correction: " + receiptPrintResult + ". OriginName = " + (originName ?? "<null>"), true, Operation);

                            }
                        }


                        // Only this reason passes DocumentNumber into the P1174 tag; other reasons
                        // send null with the same date.
                        if (task.CorrectionReason == CorrectionReason.DueToDetectionOfossBySptin)
                        {
                            SparkCommands.SCorBCommand command = new SparkCommands.SCorBCommand(isp1054, taxationSystem, typerecalc, new SparkCommands.P1174Tag(task.DocumentNumber, doctime.ToString("yyyy-MM-dd")), isp1057);
                            // Register values take precedence; the configured correction address
                            // and place are sent only when the register holds none.
                            if (string.IsNullOrEmpty(currentRegisterData.P1009))
                            {
                                command.P1009 = sparkSettings.CorrectionAddress.Value;
                            }
                            if (string.IsNullOrEmpty(currentRegisterData.P1187))
                            {
                                command.P1187 = sparkSettings.CorrectionPlace.Value;
                            }
                            _spark.SCorB(command);
                        }
                        else
                        {
                            SparkCommands.SCorBCommand command = new SparkCommands.SCorBCommand(isp1054, taxationSystem, typerecalc, new SparkCommands.P1174Tag(null, doctime.ToString("yyyy-MM-dd")), isp1057);
                            if (string.IsNullOrEmpty(currentRegisterData.P1009))
                            {
                                command.P1009 = sparkSettings.CorrectionAddress.Value;
                            }
                            if (string.IsNullOrEmpty(currentRegisterData.P1187))
                            {
                                command.P1187 = sparkSettings.CorrectionPlace.Value;
                            }
                            _spark.SCorB(command);
                        }

                        LogInfo($"Correction FFD 1.1/1.2: {task}, Add items:", true, Operation);

                        // Each sale goes through the same price reconciliation as DoCheque: price
                        // to 2 places and amount to 3, then Sum / Amount, then quantity 1 at the
                        // full Sum.
                        foreach (var sale in task.Sales)
                        {
                            LogInfo($"Correction FFD 1.1/1.2: Item: " + sale.Name, true, Operation);

                            Extensions.GetMarkingDataExtension.MKData MData = new Extensions.GetMarkingDataExtension.MKData();

                            decimal salePrice = Math.Round(sale.Price ?? default(decimal), 2, MidpointRounding.AwayFromZero);
                            decimal saleAmount = Math.Round(sale.Amount ?? default(decimal), 3, MidpointRounding.AwayFromZero);
                            decimal saleTotal = Math.Round(salePrice * saleAmount, 2, MidpointRounding.AwayFromZero);

                            if (saleTotal != sale.Sum)
                            {
                                LogInfo($"DoFfd11Correction AddItem Calculate Real Price", true, Operation);

                                decimal salePriceNote = Math.Round(sale.Sum.Value / sale.Amount.Value, 2, MidpointRounding.AwayFromZero);
                                decimal saleTotalNote = Math.Round(salePriceNote * saleAmount, 2, MidpointRounding.AwayFromZero);

                                if (saleTotalNote == sale.Sum)
                                {
                                    salePrice = salePriceNote;
                                }
                                else
                                {
                                    saleAmount = decimal.One;
                                    salePrice = Math.Round(sale.Sum.Value, 2, MidpointRounding.AwayFromZero);
                                }

                                LogInfo($"DoFfd11Correction AddItem Calculated Price:{salePriceNote}, Quantity:{saleAmount}", true, Operation);

                            }

                            uint saleP1079 = ToPennies(salePrice);
                            uint saleP1043 = ToPennies(sale.Sum.Value);

                            LogInfo($"Sale [{sale.Name}]: p1079 = {saleP1079}, p1043 = {saleP1043}, " + "GtinCode = " + sale.GtinCode + ", CommodityCode = " + sale.CommodityCode, true, Operation);

                            // Same tax lookup as DoCheque.
                            uint taxId = (uint)GetVatId(sale);

                            var paymentMethodType = sale.TransferType.MapTransferTypeToRegister();

                            if (paymentMethodType == null)
                            {
                                throw new DeviceException($"Неизвестный признак способа расчета: [{sale.TransferType}]");
                            }

                            var paymentObjectType = sale.ItemCategory.MapItemCategoryToRegister();

                            if (paymentObjectType == null)
                            {
                                throw new DeviceException($"Неизвестный признак предмета расчета: [{sale.ItemCategory}]");
                            }

                            IProduct product = PluginContext.Operations.TryGetProductById(sale.ProductId);

                            // The unit code comes from the product's unit name: "л" gives 41, "кг"
                            // 11, and "шт" or any other name 0; no product also gives 0.
                            // Ffd12.Unit plays no part here.
                            int saleMeasureUnit = 0;
                            string paymentMeasureUnitType = "";
                            if (product != null)
                            {
                                paymentMeasureUnitType = product.MeasuringUnit.Name;

                                saleMeasureUnit = 0;
                            }

                            switch (paymentMeasureUnitType)
                            {
                                case "л":
                                    saleMeasureUnit = 41;
                                    break;

                                case "шт":
                                    saleMeasureUnit = 0;
                                    break;

                                case "кг":
                                    saleMeasureUnit = 11;
                                    break;
                            }

                            uint isp2102 = 0;
                            // Any dot in the quantity text becomes a comma, so "1.5" is sent as
                            // "1,5".
                            string CommodityAmount = sale.Amount.ToString().Replace('.', ',');

                            // The marking steps here are not wrapped in their own try, so a
                            // failure stops the whole correction.
                            if ((product != null) && !string.IsNullOrEmpty(sale.Ffd12?.MarkingCode))
                            {


                                // Starts from the raw marking code and switches to the parsed
                                // tag2000 part when parsing produced one.
                                string markingCodeHex = Utils.Create2000TagValue(sale.Ffd12.MarkingCode);
                                uint markingCodeType = 1;

                                MData = Extensions.GetMarkingDataExtension.GetMarkingData(sale.Ffd12.MarkingCode);

                                if (!string.IsNullOrEmpty(MData.tag2000))
                                {
                                    markingCodeHex = Utils.Create2000TagValue(MData.tag2000);
                                }
                                if (!string.IsNullOrEmpty(MData.tag2108))
                                {
                                    saleMeasureUnit = int.Parse(MData.tag2108);
                                }
                                if (!string.IsNullOrEmpty(MData.tag1023))
                                {
                                    CommodityAmount = MData.tag1023;
                                }

                                if (saleMeasureUnit != 0)
                                {
                                    markingCodeType = 2;
                                }


                                SparkCommands.AddItemMarkCommand addMark = new AddItemMarkCommand(markingCodeHex, markingCodeType, isp2102, CommodityAmount, saleMeasureUnit)

                                {
                                    P2000 = markingCodeHex,
                                    P2003 = markingCodeType,
                                    P1023 = CommodityAmount
                                };



                                // p1022 starts from IsFractionalAmount. Unit 0 with numerator and
                                // denominator uses them, unit 0 with neither forces true, and a
                                // non-zero Ffd12.Unit forces false. The pair goes to
                                // SetMeasuredUnit only when p1022 holds and saleMeasureUnit is
                                // zero.
                                bool p1022 = sale.Ffd12.IsFractionalAmount.GetValueOrDefault();
                                var numerator = 1;
                                var denominator = 1;

                                if ((sale.Ffd12.Unit == 0) && !(sale.Ffd12.AmountDenominator == null) && !(sale.Ffd12.AmountNumerator == null))
                                {
                                    numerator = sale.Ffd12.AmountNumerator.Value;
                                    denominator = sale.Ffd12.AmountDenominator.Value;
                                }
                                else if ((sale.Ffd12.Unit == 0) && (sale.Ffd12.AmountDenominator == null) && (sale.Ffd12.AmountNumerator == null))
                                {
                                    p1022 = true;
                                }
                                else if (sale.Ffd12.Unit != 0) // Если не с весов - перестаем сбрасывать числитель/знаменатель.
                                {
                                    p1022 = false;
                                }

                                var isp1291 = numerator.ToString();
                                var isp1293 = denominator.ToString();

                                if ((p1022) && (saleMeasureUnit == 0))
                                {
                                    addMark.SetMeasuredUnit(isp1291, isp1293);
                                    markingCodeType = 1;
                                }

                                _spark.AddItemMark(addMark);

                                SparkCommands.GetTestReqKMCommand testReqKMCommand = new SparkCommands.GetTestReqKMCommand(markingCodeType.ToString(), CommodityAmount)
                                {
                                    P1023 = CommodityAmount,
                                    P2003 = markingCodeType.ToString()
                                };

                                _spark.GetTestReqKM(testReqKMCommand);

                                SparkCommands.SaveItemMarkCommand saveMarkCommand = new SparkCommands.SaveItemMarkCommand();

                                _spark.SaveItemMark(saveMarkCommand);

                                // Same code-state table as DoCheque: without a unit, "1" for a
                                // sale and "3" for a refund; with one, "2" and "4".
                                string CodeState = "1";

                                if (task.IsRefund)
                                {
                                    CodeState = "3";
                                }

                                if (saleMeasureUnit != 0)
                                {
                                    CodeState = "2";
                                    if (task.IsRefund)
                                    {
                                        CodeState = "4";
                                    }
                                }

                                SparkCommands.AddItemMarkACommand AddMarkCommand = new SparkCommands.AddItemMarkACommand();
                                AddMarkCommand.SetTag2007(markingCodeHex, CodeState);

                                _spark.AddItemMarkA(AddMarkCommand);
                            }

                            AddItemCommand itemCommand = new AddItemCommand(sale.Name, saleMeasureUnit, saleAmount, saleP1079, saleP1043, taxId)
                            {
                                P1212 = (uint)paymentObjectType, //Признак предмета расчета
                                P1214 = (uint)paymentMethodType, //Признак способа расчета
                                P2108 = saleMeasureUnit
                            };

                            // Contractor handling matches DoCheque, including P1222 "5" and the
                            // "+" phone prefix.
                            if (sale.Contractor != null)
                            {
                                itemCommand.P1226 = sale.Contractor.TaxpayerId;
                                itemCommand.P1222 = "5";
                                if (!string.IsNullOrEmpty(sale.Contractor.Name) || !string.IsNullOrEmpty(sale.Contractor.PhoneNumber))
                                {
                                    var phoneNumber = string.IsNullOrEmpty(sale.Contractor.PhoneNumber) || sale.Contractor.PhoneNumber.StartsWith("+") ? sale.Contractor.PhoneNumber : sale.Contractor.PhoneNumber.Insert(0, "+");
                                    itemCommand.SetContractor(sale.Contractor.Name, phoneNumber);
                                }

                            }

                            // Same positional split of the commodity code as DoCheque; codes
                            // shorter than 16 characters throw.
                            if (!string.IsNullOrEmpty(sale.CommodityCode))
                            {
                                LogInfo($"DoFfd11Correction Parsing CommodityCode from: {sale.CommodityCode}", true, Operation);

                                var markingTypeCode = sale.CommodityCode.Substring(0, 4);
                                long gtinCode = Convert.ToInt64(sale.CommodityCode.Substring(4, 12), 16);
                                var commodityCode = Utils.ConvertHex(sale.CommodityCode.Substring(16));

                                LogInfo($"DoFfd11Correction Create1162TagValue markingTypeCode:{markingTypeCode}, gtinCode:{gtinCode}, commodityCode:{commodityCode}", true, Operation);

                                itemCommand.P1162 = Utils.Create1162TagValue(markingTypeCode, gtinCode, commodityCode);
                            }

                            if (!string.IsNullOrEmpty(MData.tag1262))
                            {
                                itemCommand.Set1260Data(MData.tag1262, MData.tag1263, MData.tag1264, MData.tag1265);
                            }


                            _spark.AddItem(itemCommand);
                        }

                        if (!string.IsNullOrEmpty(task.OfdPhoneNumber))
                        {
                            SparkCommands.AddDRCommand DrCommand = new SparkCommands.AddDRCommand(task.OfdPhoneNumber);
                            DrCommand.P1008 = task.OfdPhoneNumber;
                            _spark.AddDR(DrCommand);
                        }

                        if (!string.IsNullOrEmpty(task.OfdEmail))
                        {
                            SparkCommands.AddDRCommand DrCommand = new SparkCommands.AddDRCommand(task.OfdEmail);
                            DrCommand.P1008 = task.OfdEmail;
                            _spark.AddDR(DrCommand);
                        }

                        // The additional attribute goes out as P1192 in its own AddDR command.
                        if (!string.IsNullOrEmpty(task.AdditionalChequeAttribute))
                        {
                            string P1192 = task.AdditionalChequeAttribute;
                            SparkCommands.AddDRCommand DrCommand = new SparkCommands.AddDRCommand();
                            DrCommand.SetP1192(P1192);
                            _spark.AddDR(DrCommand);
                        }

                        decimal isp1081 = 0M;
                        if (task.CardPayments.Count > 0)
                        {
                            isp1081 = task.CardPayments.Sum(cc =>
                            {
                                return cc.Sum;
                            });
                        }

                        // Cash and card totals are passed in pennies; prepayment, credit and
                        // consideration fill P1215 to P1217.
                        SparkCommands.ECorBCommand closeCommand = new SparkCommands.ECorBCommand(ToPennies(task.CashPayment),
                                                                                                ToPennies(isp1081)
                        )
                        {
                            P1215 = ToPennies(task.PrepaymentSum),
                            P1216 = ToPennies(task.CreditSum),
                            P1217 = ToPennies(task.ConsiderationSum)
                        };
                        // Set before ECorB so the summary names that step if it throws.
                        if (isp1057 != 0)
                        {
                            receiptPrintResult = $"Нет: команда ECorB завершилась ошибкой";
                        }

                        var closeCheck = _spark.ECorB(closeCommand);

                        // The summary reports a printed receipt only when printing was requested
                        // for this correction.
                        receiptPrinted = isp1057 != 0;


                        // Fresh register data, with the Fp from ECorB as the document sign.
                        var data = GetCashRegisterData();
                        data.DocumentSign = closeCheck.Fp.ToString();

                        return data;
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);

                        throw new DeviceException("Ошибка оформления фиск. документа коррекции: " + ex.Message);
                    }
                }
                finally
                {
                    // Same summary as in DoCheque, written on every exit path.
                    string finalOriginNameResult = !orderOriginResolved ? "iOrder: получение не завершено; OriginName: не получен" : originInfo;
                    LogInfo($"Итог формирования: Вид = Чек Коррекции; Тип = {GetReceiptTypeName(GetP1054(task.DocumentType, task.IsRefund, task.IsBuy))}; " + finalOriginNameResult + $"; {originNameSkipResult}; Напечатан = {(receiptPrinted ? "Да (команда драйвера завершена)" : receiptPrintResult)}", true, Operation);
                }
            });

        }

        /// <summary>
        /// Checks a marking code before sale. TestMark runs first, and only when its Rezult is "1"
        /// does GetTestReqKM fetch the online answer. Hex strings from the register are converted
        /// with base 16, so "1F" becomes 31. When TestMark does not return "1", only
        /// OnlineValidationErrorDescription and LocalValidateResult are filled. The result object
        /// is filled inside the timed lambda and returned afterwards.
        /// </summary>
        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task, IUser cashier)
        {
            CheckFfd12MarkingResult CheckMarkingResult = new CheckFfd12MarkingResult();

            Utils.WatchTimer(() =>
            {
                // Same fraction rules as in DoCheque, applied to the task's sale.
                bool p1022 = task.ChequeSale.Ffd12.IsFractionalAmount.GetValueOrDefault();
                var numerator = 1;
                var denominator = 1;

                if ((task.ChequeSale.Ffd12.Unit == 0) && (task.ChequeSale.Ffd12.AmountDenominator == null) && (task.ChequeSale.Ffd12.AmountNumerator == null))
                {
                    p1022 = true;
                }
                else if ((task.ChequeSale.Ffd12.Unit == 0) && !(task.ChequeSale.Ffd12.AmountDenominator == null) && !(task.ChequeSale.Ffd12.AmountNumerator == null))
                {
                    numerator = task.ChequeSale.Ffd12.AmountNumerator.Value;
                    denominator = task.ChequeSale.Ffd12.AmountDenominator.Value;
                }
                else if (task.ChequeSale.Ffd12.Unit != 0) // Если не с весов - перестаем сбрасывать числитель/знаменатель.
                {
                    p1022 = false;
                }

                string isp2003 = "1";
                string isp2004 = "0";
                string isp1023 = task.ChequeSale.Amount.ToString();
                string isp1291 = numerator.ToString();
                string isp1293 = denominator.ToString();

                string Unit = task.ChequeSale.Ffd12.Unit.ToString();
                // Any unit other than 0 switches the code type to "2"; the unit is also passed to
                // TestMarkCommand as text.
                if (Unit != "0")
                {
                    isp2003 = "2";
                }

                string isp2000 = Utils.Create2000TagValue(task.ChequeSale.Ffd12.MarkingCode);

                SparkCommands.TestMarkCommand testMarkCommand = new SparkCommands.TestMarkCommand(isp2000, isp2003, isp2004, isp1023, Unit)
                {
                    P2000 = isp2000,
                    P2003 = isp2003,
                    P1023 = isp1023
                };

                // The measured-unit pair is attached to TestMark for unit 0 with a fractional
                // amount.
                if (p1022 && Unit == "0")
                {
                    testMarkCommand.SetMeasuredUnit(isp1291, isp1293);
                }

                SparkCommands.TestMarkResult testMarkResult = _spark.TestMark(testMarkCommand);
                CheckMarkingResult.OnlineValidationErrorDescription = testMarkResult.Error;

                CheckMarkingResult.LocalValidateResult = Convert.ToInt32(testMarkResult.p2004, 16);

                if (testMarkResult.Rezult == "1")
                {
                    SparkCommands.GetTestReqKMCommand testReqKMCommand = new SparkCommands.GetTestReqKMCommand(isp2003, isp1023)
                    {
                        P1023 = isp1023,
                        P2003 = isp2003
                    };

                    if (p1022 && Unit != "0")
                    {
                        testReqKMCommand.SetMeasuredUnit(isp1291, isp1293);
                    }

                    SparkCommands.GetTestReqKMResult testReqKMResult = _spark.GetTestReqKM(testReqKMCommand);
                    CheckMarkingResult.OnlineValidationErrorDescription = testReqKMResult.Error;

                    CheckMarkingResult.ItemProcessCode = Convert.ToInt32(testReqKMResult.p2005, 16);
                    CheckMarkingResult.MarkingCodeType = Convert.ToInt32(testReqKMResult.p2100, 16);
                    CheckMarkingResult.MarkingParseResult = Convert.ToInt32(testReqKMResult.p2105, 16);
                    CheckMarkingResult.OnlineValidateResult = Convert.ToInt32(testReqKMResult.p2106, 16);
                    CheckMarkingResult.ItemStatusCode = Convert.ToInt32(testReqKMResult.p2109, 16);
                }

                // Set to false at the end of every run that reaches this line.
                CheckMarkingResult.IsOnlineValidationError = false;
            });

            return CheckMarkingResult;
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            const String Operation = "CustomerDisplayIdle";

            LogInfo(null, true, Operation);
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            const String Operation = "CustomerDisplayText";

            LogInfo(null, true, Operation);
        }

        /// <summary>
        /// Font 0 and 1 widths come straight from settings, and those settings must be present
        /// because .Value.Value throws on null. Font 2 width is 56 divided by the size, rounded
        /// down: size 3 gives 18 and size 5 gives 11. Unknown sizes use 14, as size 4 does,
        /// matching the style PrintTextInternal picks; 56 is also the line length
        /// SplitDocToBlocksByTag pads against.
        /// </summary>
        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            const String Operation = "GetCashRegisterDriverParameters";

            LogInfo(null, true, Operation);

            var font0Width = (int)sparkSettings.SparkFont0Width.Value.Value;
            var font1Width = (int)sparkSettings.SparkFont1Width.Value.Value;

            int font2Width;
            switch ((int)sparkSettings.SparkFont2Size.Value.Value)
            {
                case 1:
                    font2Width = 56;
                    break;
                case 2:
                    font2Width = 28;
                    break;
                case 3:
                    font2Width = 18;
                    break;
                case 4:
                    font2Width = 14;
                    break;
                case 5:
                    font2Width = 11;
                    break;
                case 6:
                    font2Width = 9;
                    break;
                case 7:
                    font2Width = 8;
                    break;
                case 8:
                    font2Width = 7;
                    break;
                default:
                    font2Width = 14;
                    break;
            }

            var result = new CashRegisterDriverParameters
            {
                CanPrintText = true,
                CanPrintBarcode = true,
                CanPrintQRCode = true,
                CanUseFontSizes = true,
                SupportsPayInAfterSessionClose = false,
                Font0Width = font0Width,
                Font1Width = font1Width,
                Font2Width = font2Width,
                CanPrintImage = true,
                CanPrintLogo = true,
                IsCancellationSupported = false,
                ZeroCashOnClose = true,
                IsBillTaskSupported = false,
                IsRegisterStatusSupported = true
            };

            return result;
        }

        /// <summary>
        /// Builds "Device: 'name (id)'. Method X – message", or "Method X." when there is no
        /// message, and leaves out the device part when printDevice is false. Callers often pass
        /// their Operation constant as methodName, which overrides the CallerMemberName value.
        /// </summary>
        private void LogInfo(string message = null, bool printDevice = true, [CallerMemberName] string methodName = null)
        {
            var logString = new StringBuilder();

            if (printDevice)
            {
                logString.Append($"Device: '{DeviceName} ({DeviceId})'.");
            }

            if (!string.IsNullOrEmpty(methodName) && !string.IsNullOrEmpty(message))
            {
                if (printDevice)
                {
                    logString.Append(" ");
                }
                logString.Append("Method " + methodName + " – ");
            }

            if (!string.IsNullOrEmpty(methodName) && string.IsNullOrEmpty(message))
            {
                if (printDevice)
                {
                    logString.Append(" ");
                }
                logString.Append("Method " + methodName + ".");
            }

            if (!string.IsNullOrEmpty(message))
            {
                logString.Append(message);
            }

            PluginContext.Log.Info(logString.ToString());
        }

        /// <summary>
        /// Logs "&lt;method&gt; fault" with the exception; the method name defaults to the
        /// caller's.
        /// </summary>
        private void LogException(Exception ex, [CallerMemberName] string methodName = null)
        {
            PluginContext.Log.Error(methodName + " fault", ex);
        }

        /// <summary>
        /// Multiplies by 100 and truncates toward zero, so 12.345 gives 1234. The decimal-to-uint
        /// conversion throws OverflowException for negative values or values above uint.MaxValue.
        /// </summary>
        private uint ToPennies(decimal value)
        {
            return (uint)(value * 100);
        }

        /// <summary>
        /// Divides by 100 and keeps null: 12345 becomes 123.45, and null stays null.
        /// </summary>
        private decimal? FromPennies(decimal? value)
        {
            return value != null ? value / 100 : null;
        }

        public void DoFfd10Correction(Ffd10CorrectionTask task, IUser cashier, IViewManager viewManager)
        {
            const string operation = "DoFfd10Correction";
            LogInfo($"Correction FFD 1.05: {task}", true, operation);

            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        /// <summary>
        /// DoCheque stores this on the order as JSON. Property names become the JSON keys, so
        /// renaming one changes the stored format.
        /// </summary>
        public class FiscalData
        {
            public string FN { get; set; }
            public string FD { get; set; }
            public string FPD { get; set; }
            public string FiscalDateTime { get; set; }
        }

        #region NotSupportedMethods

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier,
                                 IViewManager viewManager)
        {
            const string operation = "BeforePayIn";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut,
                                  bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            const string operation = "BeforePayOut";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device,
                                                                      CashRegisterChequeExtensions chequeExtensions,
                                                                      IViewManager viewManager)
        {
            const string operation = "BeforeDoChequeAction";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
            const string operation = "BeforeZReport";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            const string operation = "BeforeXReport";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            const string operation = "BeforeOpenSession";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
            const string operation = "AfterZReport";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            const string operation = "AfterXReport";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
            const string operation = "AfterPayIn";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
            const string operation = "AfterPayOut";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            const string operation = "AfterOpenSession";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public FiscalTagsResult GetDocumentFiscalTags(GetFiscalTagsTask task, IUser cashier)
        {
            const string operation = "GetDocumentFiscalTags";
            PluginContext.Log.WarnFormat("Device: '" + DeviceName + "' GetDocumentFiscalTags not supported.");
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(
            Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            const string operation = "BeforeDoFfd11CorrectionOnPaymentOrderAction";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
                                               IOperationService operationService, IViewManager viewManager)
        {
            const string operation = "AfterDoChequeAction";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result,
                                                                         ICashRegisterInfo device,
                                                                         IOperationService operationService,
                                                                         IViewManager viewManager)
        {
            const string operation = "AfterDoFfd11CorrectionOnPaymentOrderAction";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result,
                                                                         ICashRegisterInfo device, IViewManager viewManager)
        {
            const string operation = "AfterDoFfd11CorrectionOnPaymentOrderAction";
            LogInfo("NotImplemented", true, operation);
            throw new NotImplementedException();
        }

        #endregion
    }
}
