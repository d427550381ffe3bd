/*
 * Drives a fiscal register through an ISparkService and exposes it to the front API as a cash
 * register device. Start builds either a dummy or a real service from the settings, corrects the
 * device clock and caches the registration parameters in currentRegisterData; every task method
 * after that uses _spark, so Start must run first. Cheque and correction methods send a fixed
 * command sequence (open, items, totals, close), and most task methods end by calling
 * GetCashRegisterData, which reads shift counters back from the device. Cash pay-ins and pay-outs
 * are never sent to the device: they are kept per shift through PluginHelpers.SparkContext and
 * added into reported cash sums through devicePayInCashSum. Text printing runs through
 * SplitDocToBlocksByTag and PrintTextInternal, which open and close a non-fiscal document lazily
 * and track it in _nonFiscalDocumentOpened.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService;
using Resto.Front.Api.Spark130.FFD12.Plugin.Extensions;
using Resto.Front.Api.Spark130.FFD12.Plugin.Enums;
using Resto.Front.Api.Spark130.FFD12.Plugin.OrdersStorage;
using Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    /// <summary>
    /// The class derives from MarshalByRefObject, and InitializeLifetimeService below returns null.
    /// Under .NET remoting this gives the proxy an unlimited lease, so the host can keep calling
    /// the device object without it being collected.
    /// </summary>
    public sealed class Spark130CashRegister : MarshalByRefObject, IChequeTaskProcessor, IFfdCashRegister
    {
        #region Fields

        /// <summary>
        /// Raw settings object that GetDeviceInfo returns as-is. It is replaced together with
        /// sparkSettings in Setup, so the two always describe the same configuration.
        /// </summary>
        private CashRegisterSettings _cashRegisterSettings;
        /// <summary>
        /// Typed wrapper over the settings. The option properties further down read it on every
        /// access, so a settings swap in Setup affects later calls at once, even for options that
        /// do not force a restart.
        /// </summary>
        private Spark130Settings sparkSettings;
        /// <summary>
        /// Registration parameters read by RParamReg during Start. DoCheque and the correction
        /// method read the taxation bits P1062 and the address and place fields P1009 and P1187
        /// from it. GetCashRegisterData and the status method read the serial number and the
        /// organisation fields from it. It is not refreshed after Start, and it stays unset if that
        /// call fails.
        /// </summary>
        public RParamRegResult currentRegisterData { get; set; }
        private const string DeviceFriendlyName = "СПАРК-130-Ф (ФФД 1.2)";

        /// <summary>
        /// Device state reported by GetDeviceInfo. Start sets it to Working, while Stop and a
        /// failed Start set it back to NotWorking. Setup compares it with Working when deciding
        /// whether a change in the tax item count needs a restart.
        /// </summary>
        private State _state = State.NotWorking;
        /// <summary>
        /// Connection to the register, created in Start and replaced on each restart. It is null
        /// until Start has run, so any task method called earlier fails on its first device call.
        /// </summary>
        private ISparkService _spark;
        /// <summary>
        /// Text shown next to _state in GetDeviceInfo: a fixed word on start and stop, or the
        /// exception message when Start fails.
        /// </summary>
        private string _stateComment;
        /// <summary>
        /// True while PrintTextInternal has an open non-fiscal document that still needs ENonFD. It
        /// is a field and not a local so that the text blocks of one print job, printed by separate
        /// calls, share a single document.
        /// </summary>
        private bool _nonFiscalDocumentOpened;

        #endregion Fields
        #region MarshalByRefObject
        /// <summary>
        /// Returning null asks remoting for an unlimited lifetime, so the object is never
        /// disconnected for being idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion MarshalByRefObject

        /// <summary>
        /// Net cash paid in for the current shift, taken as PayIn minus PayOut from the
        /// SparkContext record. DoPayIn, DoPayOut and GetCashRegisterData refresh it.
        /// GetCashRegisterData and GetCashRegisterStatus add it to the cash sums the device
        /// reports. It starts at zero and keeps its last value when no record is found for the
        /// shift.
        /// </summary>
        public decimal? devicePayInCashSum = decimal.Zero;

        // Тип документа: 1 - Приход, 2 - Возврат прихода, 3 – Расход, 4 – Возврат расхода
        // Согласно варианту использования ‘Регистрация продажи 1.2’, ‘Регистрация возврата (аннулирования) 1.2’
        // и ‘Регистрация коррекции расчета 1.1/1.2’.
        private static uint GetP1054(int? documentType, bool isRefund, bool isBuy)
        {
            // A document type given by the task is returned unchanged and the two flags are
            // ignored. Otherwise the flags choose one of the four codes listed above, so isRefund
            // true with isBuy true falls through to 4.
            if (documentType.HasValue)
            {
                return (uint)documentType.Value;
            }

            // Приход
            if (!isRefund && !isBuy)
            {
                return 1;
            }
            // Возврат прихода
            if (isRefund && !isBuy)
            {
                return 2;
            }
            // Расход
            if (!isRefund && isBuy)
            {
                return 3;
            }
            // Возврат расхода
            return 4;
        }

        #region ICashRegister

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="cashRegisterSettings"></param>
        public Spark130CashRegister(Guid deviceId, CashRegisterSettings cashRegisterSettings)
        {

            DeviceId = deviceId;
            _cashRegisterSettings = cashRegisterSettings;
            // The constructor only stores the settings and does not connect. _spark is created
            // later in Start.
            sparkSettings = new Spark130Settings(cashRegisterSettings);

        }

        /// <summary>
        /// Identifier assigned by the host; it is used only in log lines and messages.
        /// </summary>
        public Guid DeviceId { get; }

        public string DeviceName
        {
            get { return DeviceFriendlyName; }
        }

        /// <summary>
        /// Returns a snapshot of state, comment and raw settings. Setup also calls it, to read the
        /// current state.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            PluginContext.Log.Info(string.Format("{0}: '{1} ({2})'", MethodBase.GetCurrentMethod().Name, DeviceName, DeviceId));
            return new DeviceInfo
            {
                State = _state,
                Comment = _stateComment,
                Settings = _cashRegisterSettings
            };
        }
        /// <summary>
        /// Printing is on unless DoNotPrint is set, so a missing setting means print. When this is
        /// false, DoCheque skips FCh and Print, DoZReport passes false to CloseShift, and
        /// PrintTextInternal prints nothing.
        /// </summary>
        private bool MustPrint => !(sparkSettings.DoNotPrint?.Value ?? false);
        /// <summary>
        /// The sensor flags are read here for two uses: they are passed to SparkService in Start,
        /// and npeErrorIgnore also changes which print errors DoCheque counts as needing a reprint.
        /// </summary>
        private bool npeErrorIgnore => sparkSettings.IgnoreNPESensorError?.Value ?? false;
        private bool paperIgnore => sparkSettings.IgnorePaperSensorError?.Value ?? false;
        private bool coverOpenIgnore => sparkSettings.IgnoreCoverOpenError?.Value ?? false;
        /// <summary>
        /// When true, EChCommand gets check option 1 and otherwise 0. DoNotPrintQuantity unset
        /// counts as printing the quantity.
        /// </summary>
        private bool printQuantity => !(sparkSettings.DoNotPrintQuantity?.Value ?? false);
        /// <summary>
        /// Use1084, UseTextBlocks and CorrectDateTime default to on when the setting is missing,
        /// unlike the other flags here, which default to off.
        /// </summary>
        private bool useP1084 => sparkSettings.Use1084?.Value ?? true;
        private bool useTextBlocks => sparkSettings.UseTextBlocks?.Value ?? true;
        private bool setDateTime => sparkSettings.CorrectDateTime?.Value ?? true;
        private bool useFullCashierName => sparkSettings.PrintFullCashierName?.Value ?? false;
        /// <summary>
        /// Name of the entry marked IsDefault in the PrintDiscount list; First throws if no entry
        /// is marked. DoCheque compares it with "Unit", for a line after each item, and with
        /// "Total", for one line before ECh. printincrease follows the same rule for increases.
        /// </summary>
        private string printdiscount => sparkSettings.PrintDiscount.Values.First(value => value.IsDefault).Name;
        private string printincrease => sparkSettings.PrintIncrease.Values.First(value => value.IsDefault).Name;

        /// <summary>
        /// При Старте Устройства 
        /// </summary>
        /// <exception cref="DeviceRegistrationException"></exception>
        public void Start()
        {
            LogInfo("Spark Device Start");

            // The dummy service gets only the port. A null numeric setting is passed as 0 to
            // either service.
            if (sparkSettings.UseDummySparkService?.Value ?? false)
            {
                _spark = new SparkDummyService(
                    (int)(sparkSettings.SparkServicePort?.Value ?? 0),
                    new SparkProvider()
                );
            }
            else
            {
                // The real service also receives the sensor ignore flags, so the service itself
                // decides how those sensor errors are treated.
                _spark = new SparkService(
                    (int)(sparkSettings.SparkServiceId?.Value ?? 0),
                    (int)(sparkSettings.SparkServicePort?.Value ?? 0),
                    (int)(sparkSettings.SparkLibResponseLength?.Value ?? 0),
                    new SparkProvider(),
                    npeErrorIgnore,
                    paperIgnore,
                    coverOpenIgnore
                );
            }

            // Any failure in Initialize or in the clock check marks the device NotWorking with the
            // exception text as comment, logs it and rethrows as DeviceRegistrationException. The
            // two inner try blocks below only log their failures and leave the device Working.
            try
            {
                _spark.Initialize();

                GetDtResult dtResult = _spark.GetDt();

                LogInfo(string.Format("Device :: '{0} ({1})' was started. Device time: {2}", DeviceName, DeviceId, dtResult.Dt));

                if (dtResult != null)
                {

                    // The device time string is parsed with TryParse. If parsing fails,
                    // sparkDateTime stays DateTime.MinValue, the difference becomes very large,
                    // and the clock is set.
                    if (setDateTime)
                    {
                        DateTime sparkDateTime;
                        DateTime.TryParse(dtResult.Dt, out sparkDateTime);
                        DateTime systemDateTime = DateTime.Now;
                        TimeSpan timeDifference = systemDateTime - sparkDateTime;
                        // Only a device clock that is behind the system clock by more than five
                        // whole minutes is corrected. Device 10:00 and system 10:06 gives 6, which
                        // is more than 5, so the clock is set. Device 10:06 and system 10:00 gives
                        // -6, so nothing is done. A lag of 5 minutes 59 seconds truncates to 5 and
                        // is also left alone.
                        if ((int)timeDifference.TotalMinutes > 5)
                        {
                            // The system local time is sent in the same ISO-like form as the
                            // device returns it, with a T between date and time and no time zone.
                            string systemDateTimeString = systemDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                            _spark.SetDt(systemDateTimeString);
                        }
                    }
                }
                // The state is set to Working before the version and registration reads, so the
                // check that follows always passes. A failure in those reads does not stop the
                // device.
                _state = State.Working;
                _stateComment = "Работает";
                if (_state == State.Working)
                {
                    try
                    {
                        // The version data and the settings dump are used only for the log.
                        GetVerKKTResult version = _spark.GetVerKKT();
                        LogInfo("Device Name: " + version.Name + ", Device ID: " + version.Id + ", " + string.Format("Printer Model: {0}, ", version.Model) + "FW Ver: " + version.Ver);
                        LogInfo("Device Settings :: "
                                + string.Format("SparkServiceId: '{0}', ", sparkSettings.SparkServiceId.Value)
                                + string.Format("SparkServicePort: '{0}', ", sparkSettings.SparkServicePort.Value)
                                + string.Format("SparkFont0Width: '{0}', ", sparkSettings.SparkFont0Width.Value)
                                + string.Format("SparkFont1Width: '{0}', ", sparkSettings.SparkFont1Width.Value)
                                + string.Format("SparkFont2Size: '{0}', ", sparkSettings.SparkFont2Size.Value)
                                + string.Format("CorrectDateTime: '{0}', ", sparkSettings.CorrectDateTime.Value)
                                + string.Format("Use1084: '{0}', ", sparkSettings.Use1084.Value)
                                + string.Format("IgnoreNPESensorError: '{0}', ", sparkSettings.IgnoreNPESensorError.Value)
                                + string.Format("IgnorePaperensorError: '{0}', ", sparkSettings.IgnorePaperSensorError.Value)
                                + string.Format("IgnoreCoverOpenError: '{0}', ", sparkSettings.IgnoreCoverOpenError.Value)
                                + string.Format("DoNotPrintQuantity: '{0}', ", sparkSettings.DoNotPrintQuantity.Value)
                                + string.Format("PrintReportOnOpenShift: '{0}', ", sparkSettings.PrintReportOnOpenShift.Value)
                                + "CorrectionAddress: '" + sparkSettings.CorrectionAddress.Value + "', "
                                + "CorrectionPlace: '" + sparkSettings.CorrectionPlace.Value + "', "
                                + string.Format("PrintTableNumber: '{0}', ", sparkSettings.PrintTableNumber.Value)
                                + string.Format("PrintOrderNumber: '{0}', ", sparkSettings.PrintOrderNumber.Value)
                                + string.Format("PrintCashNumber: '{0}', ", sparkSettings.PrintCashNumber.Value)
                                + string.Format("PrintFullCashierName: '{0}', ", sparkSettings.PrintFullCashierName.Value)
                                + "PrintDiscount: " + sparkSettings.PrintDiscount.Values.First(v => v.IsDefault).Name
                                + "', PrintIncrease: " + sparkSettings.PrintIncrease.Values.First(v => v.IsDefault).Name);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(string.Format("Can not get device: '{0} ({1})' data", DeviceName, DeviceId), ex);
                        LogException(ex);
                    }

                    try
                    {
                        // Caches registration parameters for later cheques and status queries. If
                        // this throws, the previous value is kept, which on the first start means
                        // null.
                        currentRegisterData = _spark.RParamReg();
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(string.Format("Can not get device: '{0} ({1})' data", DeviceName, DeviceId), ex);
                        LogException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _state = State.NotWorking;
                _stateComment = ex.Message;
                PluginContext.Log.Error(string.Format("Device: '{0} ({1})' wasn't started", DeviceName, DeviceId), ex);
                LogException(ex);
                throw new DeviceRegistrationException(ex.Message);
            }
        }

        /// <summary>
        /// При остановке
        /// </summary>
        public void Stop()
        {
            // Stop only changes the reported state. _spark is neither closed nor cleared, and no
            // device command is sent.
            LogInfo(string.Format("Device :: '{0} ({1})' was stopped.", DeviceName, DeviceId));

            _state = State.NotWorking;
            _stateComment = "Остановлен";
        }

        /// <summary>
        /// При Установке Устройства
        /// </summary>
        /// <param name="newSettings"></param>
        public void Setup(DeviceSettings newSettings)
        {
            LogInfo("Device Setup started");
            // The cast assumes the host always passes CashRegisterSettings; any other type throws
            // InvalidCastException before anything changes.
            var newSparkSettings = new Spark130Settings((CashRegisterSettings)newSettings);

            // A restart is needed when any listed setting differs between the old and new
            // settings. A change in the number of tax items counts only while the device is
            // Working. Settings that are not listed, such as DoNotPrint, take effect without a
            // restart because the option properties read sparkSettings on each access.
            bool needReloadFields =
                sparkSettings.Use1084.Value != newSparkSettings.Use1084.Value
                || sparkSettings.SparkServiceId.Value != newSparkSettings.SparkServiceId.Value
                || sparkSettings.SparkServicePort.Value != newSparkSettings.SparkServicePort.Value
                || sparkSettings.UseDummySparkService?.Value != newSparkSettings.UseDummySparkService?.Value
                || sparkSettings.UseTextBlocks.Value != newSparkSettings.UseTextBlocks.Value
                || sparkSettings.SparkFont1Width.Value != newSparkSettings.SparkFont1Width.Value
                || sparkSettings.SparkFont0Width.Value != newSparkSettings.SparkFont0Width.Value
                || sparkSettings.CorrectDateTime.Value != newSparkSettings.CorrectDateTime.Value
                || sparkSettings.CorrectionAddress.Value != newSparkSettings.CorrectionAddress.Value
                || sparkSettings.CorrectionPlace.Value != newSparkSettings.CorrectionPlace.Value
                || sparkSettings.DoNotPrintQuantity.Value != newSparkSettings.DoNotPrintQuantity.Value
                || sparkSettings.PrintReportOnOpenShift.Value != newSparkSettings.PrintReportOnOpenShift.Value
                || sparkSettings.PrintFullCashierName.Value != newSparkSettings.PrintFullCashierName.Value
                || sparkSettings.PrintIncrease.Values.First(v => v.IsDefault).Name != newSparkSettings.PrintIncrease.Values.First(v => v.IsDefault).Name
                || sparkSettings.PrintDiscount.Values.First(v => v.IsDefault).Name != newSparkSettings.PrintDiscount.Values.First(v => v.IsDefault).Name
                || sparkSettings.PrintOrderNumber.Value != newSparkSettings.PrintOrderNumber.Value
                || sparkSettings.PrintCashNumber.Value != newSparkSettings.PrintCashNumber.Value
                || sparkSettings.SparkFont2Size.Value != newSparkSettings.SparkFont2Size.Value
                || sparkSettings.PrintTableNumber.Value != newSparkSettings.PrintTableNumber.Value
                || sparkSettings.IgnoreNPESensorError.Value != newSparkSettings.IgnoreNPESensorError.Value
                || sparkSettings.IgnoreCoverOpenError.Value != newSparkSettings.IgnoreCoverOpenError.Value
                || sparkSettings.IgnorePaperSensorError.Value != newSparkSettings.IgnorePaperSensorError.Value
                || (sparkSettings.FiscalRegisterTaxItems.Count != newSparkSettings.FiscalRegisterTaxItems.Count
                    && GetDeviceInfo().State == State.Working);

            if (needReloadFields)
            {
                // Stop, replace the settings, then Start, so that Start rebuilds _spark with the
                // new connection values. If Start throws, Setup throws too, with the new settings
                // already stored.
                Stop();
                _cashRegisterSettings = (CashRegisterSettings)newSettings;
                sparkSettings = newSparkSettings;
                Start();
            }
            else
            {
                // Without a restart only the settings objects are swapped, and the existing
                // connection stays in use.
                _cashRegisterSettings = (CashRegisterSettings)newSettings;
                sparkSettings = newSparkSettings;
            }

            LogInfo($"Device :: '{DeviceName} ({DeviceId})' was setup");

            LogInfo("Device Settings :: "
                    + string.Format("SparkServiceId: '{0}', ", sparkSettings.SparkServiceId.Value)
                    + string.Format("SparkServicePort: '{0}', ", sparkSettings.SparkServicePort.Value)
                    + string.Format("SparkFont0Width: '{0}', ", sparkSettings.SparkFont0Width.Value)
                    + string.Format("SparkFont1Width: '{0}', ", sparkSettings.SparkFont1Width.Value)
                    + string.Format("SparkFont2Size: '{0}', ", sparkSettings.SparkFont2Size.Value)
                    + string.Format("CorrectDateTime: '{0}', ", sparkSettings.CorrectDateTime.Value)
                    + string.Format("Use1084: '{0}', ", sparkSettings.Use1084.Value)
                    + string.Format("UseTextBlocks: '{0}', ", sparkSettings.UseTextBlocks.Value)
                    + string.Format("IgnoreNPESensorError: '{0}', ", sparkSettings.IgnoreNPESensorError.Value)
                    + string.Format("IgnorePaperensorError: '{0}', ", sparkSettings.IgnorePaperSensorError.Value)
                    + string.Format("IgnoreCoverOpenError: '{0}', ", sparkSettings.IgnoreCoverOpenError.Value)
                    + string.Format("DoNotPrintQuantity: '{0}', ", sparkSettings.DoNotPrintQuantity.Value)
                    + string.Format("PrintReportOnOpenShift: '{0}', ", sparkSettings.PrintReportOnOpenShift.Value)
                    + "CorrectionAddress: '" + sparkSettings.CorrectionAddress.Value + "', "
                    + "CorrectionPlace: '" + sparkSettings.CorrectionPlace.Value + "', "
                    + string.Format("PrintTableNumber: '{0}', ", sparkSettings.PrintTableNumber.Value)
                    + string.Format("PrintOrderNumber: '{0}', ", sparkSettings.PrintOrderNumber.Value)
                    + string.Format("PrintCashNumber: '{0}', ", sparkSettings.PrintCashNumber.Value)
                    + string.Format("PrintFullCashierName: '{0}', ", sparkSettings.PrintFullCashierName.Value)
                    + "PrintDiscount: " + sparkSettings.PrintDiscount.Values.First(v => v.IsDefault).Name
                    + "', PrintIncrease: " + sparkSettings.PrintIncrease.Values.First(v => v.IsDefault).Name);
        }

        /// <summary>
        /// При удалении устройства
        /// </summary>
        public void RemoveDevice()
        {
            // Removal only writes a log line; the connection is not touched.
            LogInfo($"Device :: '{DeviceName} ({DeviceId})' was removed");
        }

        /// <summary>
        /// При Вызове Этой функции
        /// </summary>
        /// <param name="chequeTask"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        /// <param name="operationService"></param>
        /// <returns></returns>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService)
        {
            // The whole cheque runs inside Utils.WatchTimer, and the value returned from the
            // lambda becomes the method result.
            return Utils.WatchTimer(() =>
            {
                // This FN status read comes before the inner try, so a failure here reaches the
                // caller without the fiscal-document error prefix added below.
                _spark.GetFNSt();

                // p1036 first sums the discounts that are not printed per item. After CCh it is
                // reused to hold the fiscal document number, which the print error message shows.
                decimal p1036 = 0;              // дополнительный реквизит
                decimal increaseSum = 0;
                string documentSign = null;

                LogInfo($"DoCheque ChequeTask: {chequeTask}");

                if (chequeTask.Sales != null && chequeTask.Sales.Count > 0)
                {
                    string strSales = string.Join(", ", chequeTask.Sales);
                    LogInfo($"sales = ( {strSales} ); ");
                }

                // Cancellation cheques are refused outright, which matches IsCancellationSupported
                // being false in GetCashRegisterDriverParameters.
                if (chequeTask.IsCancellation)
                    throw new DeviceException("Чек аннулирования не поддерживается");

                // The device rounding mode is changed only when it differs from what the task
                // needs. A nonzero RoundSum needs RoundToRub, and a null or zero RoundSum needs
                // NoRounding, so the mode can flip from one cheque to the next.
                RParamCheckResult currentRegisterParams = _spark.RParamCheck();
                LogInfo($"Checking Spark Params: Round = {currentRegisterParams.Round}, CUT = {currentRegisterParams.Cut}, Line = {currentRegisterParams.Line}, QR = {currentRegisterParams.Qr}");
                // Проверяем Округление в ККТ, если такого нет то пытаемся поменять для дальнйшей отработки функционала.
                if (chequeTask.RoundSum != null && chequeTask.RoundSum != decimal.Zero)
                {
                    // The fractional part of ResultSum is only logged, and the decision above
                    // ignores it.
                    decimal fraction = chequeTask.ResultSum % 1;
                    LogInfo($"Checking task: RoundSum = {chequeTask.RoundSum}: ResultSum = {chequeTask.ResultSum}: fraction = {fraction}");
                    if (currentRegisterParams.Round != RoundingType.RoundToRub)
                    {
                        _spark.Setup(RoundingType.RoundToRub);
                        LogInfo($"Set RoundingType = {RoundingType.RoundToRub}");
                    }
                }
                else if (currentRegisterParams.Round != RoundingType.NoRounding)
                {
                    _spark.Setup(RoundingType.NoRounding);
                    LogInfo($"Set RoundingType = {RoundingType.NoRounding}");
                }

                // Подготавливаем драйвер ККТ
                // Не закрыт операционный день
                try
                {
                    // When GetDocStat reports DStat 0, CancelFD is sent so the new cheque does not
                    // start on top of an earlier document.
                    if (_spark.GetDocStat().DStat == 0) _spark.CancelFD();

                    LogInfo($"useFullCashierName: {useFullCashierName}");
                    // With full names on, the name comes from the order's cashier when there is
                    // one, otherwise from the current user, otherwise from the user whose Id
                    // equals chequeTask.CashierId. Any exception on the way, including a missing
                    // user when user.Name is read, falls back to the plain CashierName.
                    if (useFullCashierName)
                    {
                        string fullCashierName = "";
                        try
                        {
                            IOrder order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
                            if (order != null)
                            {
                                if (order.Cashier != null)
                                {
                                    fullCashierName = GetFullCashierNameExtension.GetFullCashierName(order.Cashier);
                                    // Only this branch takes the taxpayer id from the order's
                                    // cashier. The other branches use
                                    // chequeTask.CashierTaxpayerId.
                                    _spark.SetCashier(fullCashierName, order.Cashier.TaxpayerId);
                                    LogInfo($"Order: {order.Number}, Cashier: {fullCashierName}");
                                }
                                else
                                {
                                    IUser user = PluginContext.Operations.GetCurrentUser();
                                    if (user == null)
                                    {
                                        Guid cashierID = chequeTask.CashierId;
                                        user = PluginContext.Operations.GetUsers(false).FirstOrDefault(x => x.Id == cashierID);
                                        LogInfo(" (1.1) Current user = null, get users from chain + chequeTask.CashierId");
                                    }
                                    LogInfo($" (1) PluginContext.Operations.GetCurrentUser(): {user.Name}");
                                    fullCashierName = GetFullCashierNameExtension.GetFullCashierName(user);
                                    LogInfo($"Order: {order.Number}, Cashier: {fullCashierName}");
                                    _spark.SetCashier(fullCashierName, chequeTask.CashierTaxpayerId);
                                }
                            }
                            else
                            {
                                IUser user = PluginContext.Operations.GetCurrentUser();
                                if (user == null)
                                {
                                    Guid cashierID = chequeTask.CashierId;
                                    user = PluginContext.Operations.GetUsers(false).FirstOrDefault(x => x.Id == cashierID);
                                    LogInfo(" (2.1) Current user = null, get users from chain + chequeTask.CashierId");
                                }
                                LogInfo($"(2) PluginContext.Operations.GetCurrentUser(): {user.Name}");
                                fullCashierName = GetFullCashierNameExtension.GetFullCashierName(user);
                                LogInfo($"Order: null, Cashier: {fullCashierName}");
                                _spark.SetCashier(fullCashierName, chequeTask.CashierTaxpayerId);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                            PluginContext.Log.Error("Error get Cashier in useFullCashierName: " + fullCashierName
                                + " :: using CashierLogin " + chequeTask.CashierName);
                            // The fallback sends the login name from the task, the same value used
                            // when full names are off.
                            _spark.SetCashier(chequeTask.CashierName, chequeTask.CashierTaxpayerId);
                            LogInfo($"Cashier: {chequeTask.CashierName}");
                        }
                    }
                    else
                    {
                        _spark.SetCashier(chequeTask.CashierName, chequeTask.CashierTaxpayerId);
                        LogInfo($"Cashier: {chequeTask.CashierName}");
                    }

                    // Both branches call GetP1054 and differ only in the log text. When
                    // DocumentType is set it is passed through and wins over the flags.
                    uint p1054_Type = 1;

                    if (chequeTask.DocumentType.HasValue)
                    {
                        p1054_Type = GetP1054(chequeTask.DocumentType, chequeTask.IsRefund, chequeTask.IsBuy);
                        LogInfo($"DoCheque: DocumentType in ChequeTask is set to {chequeTask.DocumentType}, use it for p1054");
                    }
                    else
                    {
                        p1054_Type = GetP1054(null, chequeTask.IsRefund, chequeTask.IsBuy);
                        LogInfo("DoCheque: DocumentType in ChequeTask is not set, use IsRefund and IsBuy for p1054");
                    }
                    // Подготавливаем запрос на регистрацию чека в ККТ, чек укомплектован в операционном дне.
                    uint p1055_TaxationType = 0;
                    // Each index 0 to 5 whose Utils.GetBit test on currentRegisterData.P1062
                    // succeeds is added in ascending order. For example, if only the tests for 0
                    // and 2 succeed, the list is [0, 2].
                    var availableTaxationSystems = new List<uint>();
                    var taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 0);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(0);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 1);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(1);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 2);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(2);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 3);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(3);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 4);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(4);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 5);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(5);
                    }
                    // Определяем и проверяем СНО
                    if (chequeTask.TaxationSystem != null)
                    {
                        p1055_TaxationType = (uint)chequeTask.TaxationSystem;
                        if (!availableTaxationSystems.Contains(p1055_TaxationType))
                        {
                            LogInfo($"DoCheque: СНО {p1055_TaxationType} не зарегистрирована в ККТ, проверьте регистрацию ККТ и настройки");
                            throw new DeviceException("Выбранная СНО не зарегистрирована в ККТ, проверьте регистрацию ККТ и настройки");
                        }
                        else
                        {
                            LogInfo($"DoCheque: используем СНО из настроек: {p1055_TaxationType}");
                        }
                    }
                    else
                    {
                        if (availableTaxationSystems.Count > 1 || availableTaxationSystems is null)
                        {
                            LogInfo("DoCheque: некорректная настройка СНО, проверьте настройки");
                            throw new DeviceException("Не настроена СНО, проверьте настройки.");
                        }
                        p1055_TaxationType = availableTaxationSystems.FirstOrDefault();
                        LogInfo($"DoCheque: СНО в настройках не Задана, используем СНО из ККТ: {p1055_TaxationType}");
                    }

                    LogInfo($"DoCheque chequeTask.IsOfdElectronicChequeOnly: {chequeTask.IsOfdElectronicChequeOnly}");

                    // Form type 0 is sent for electronic-only cheques and 1 otherwise. The same
                    // flag later makes the print loop skip Print and always use FCh.
                    uint p1008_FormType = 1;
                    if (chequeTask.IsOfdElectronicChequeOnly)
                    {
                        p1008_FormType = 0;
                    }

                    SChCommand registerCheque = new SChCommand(p1054_Type, p1055_TaxationType, p1008_FormType);

                    // The task address and place are sent only when the registration data has
                    // none. Otherwise the command fields stay unset and the register uses its own
                    // values.
                    if (string.IsNullOrEmpty(currentRegisterData.P1009))
                    {
                        registerCheque.P1009 = chequeTask.SettlementAddress;
                    }

                    if (string.IsNullOrEmpty(currentRegisterData.P1187))
                    {
                        registerCheque.P1187 = chequeTask.SettlementPlace;
                    }

                    // The customer name and code are sent only when non-empty, so a customer
                    // record with blank fields adds nothing.
                    if (chequeTask.CustomerDetailsInfo != null)
                    {
                        if (!string.IsNullOrEmpty(chequeTask.CustomerDetailsInfo.Name))
                        {
                            registerCheque.P1227 = chequeTask.CustomerDetailsInfo.Name;
                        }
                        if (!string.IsNullOrEmpty(chequeTask.CustomerDetailsInfo.Code))
                        {
                            registerCheque.P1228 = chequeTask.CustomerDetailsInfo.Code;
                        }
                    }

                    // SCh starts the cheque. The header text and the order, table and cash-number
                    // lines must be added before OCh, which is sent after them.
                    _spark.SCh(registerCheque);

                    // Текст-рекламка до чека
                    if (!string.IsNullOrEmpty(chequeTask.TextBeforeCheque.Markup.ToString()))
                    {
                        // Printing Header
                        string headerText = chequeTask.TextBeforeCheque.Markup.ToString();
                        // Without text blocks the whole markup goes to PrintTextInternal at once
                        // and is split by line breaks there. With blocks, SplitDocToBlocksByTag
                        // cuts it into pieces of roughly at most 1900 characters. isFiscal is true
                        // in both cases, so no non-fiscal document is opened inside the cheque.
                        if (!useTextBlocks)
                        {
                            PrintTextInternal(headerText, true);
                        }
                        else
                        {
                            IEnumerable<string> requestedTextBlocks = SplitDocToBlocksByTag(headerText, 1900);
                            List<string> blocks = requestedTextBlocks.ToList();
                            for (int i = 0; i < blocks.Count; i++)
                            {
                                PrintTextInternal(blocks[i], true, true, i == blocks.Count - 1, i == 0);
                            }
                        }
                    }

                    // Номер заказа
                    if (sparkSettings.PrintOrderNumber != null && sparkSettings.PrintOrderNumber.Value == true)
                        _spark.AddTXT($"Заказ: {chequeTask.OrderNumber}", "000000");
                    // Номер стола
                    if (sparkSettings.PrintTableNumber != null && sparkSettings.PrintTableNumber.Value == true)
                        _spark.AddTXT($"Стол: {chequeTask.TableNumber}", "000000");
                    // Номер кассы
                    if (sparkSettings.PrintCashNumber != null && sparkSettings.PrintCashNumber.Value == true)
                    {
                        // The register number comes from the first point of sale of the host
                        // terminal, and the same lookup is repeated for the P1084 data and in
                        // PrintTextInternal.
                        IPointOfSale pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault();
                        ICashRegisterInfo currentCashRegisterInfoObject = pointOfSale?.CashRegister;
                        _spark.AddTXT("Касса: " + currentCashRegisterInfoObject.Number, "000000");
                    }


                    // OCh is sent after SCh and the header lines and before the first AddItem.
                    _spark.OCh();

                    if (chequeTask.Sales != null)
                    {
                        // Регистрация товарных позиций
                        foreach (var sale in chequeTask.Sales)
                        {
                            // Price and quantity are reconciled with the task's Sum. Price 10.00,
                            // Amount 1.5, Sum 14.25 gives 15.00, which does not match, so the
                            // price becomes 14.25 / 1.5 = 9.50 and 9.50 × 1.5 = 14.25 matches.
                            // Price 33.33, Amount 3, Sum 100.00 gives 99.99, and 100 / 3 also
                            // rounds to 33.33, so the item is sent as quantity 1 at 100.00. A null
                            // or zero Amount with a mismatch makes the division throw.
                            decimal salePrice = decimal.Round(sale.Price ?? 0, 2, MidpointRounding.AwayFromZero);
                            decimal Quantity = decimal.Round(sale.Amount ?? 0, 3, MidpointRounding.AwayFromZero);
                            decimal saleTotal = Math.Round(salePrice * Quantity, 2, MidpointRounding.AwayFromZero);

                            if (saleTotal != sale.Sum)
                            {
                                LogInfo($"DoCheque AddItem Calculate Real Price");
                                decimal salePriceNote = decimal.Round((sale.Sum ?? 0) / (sale.Amount ?? 0), 2, MidpointRounding.AwayFromZero);
                                decimal saleTotalNote = Math.Round(salePriceNote * Quantity, 2, MidpointRounding.AwayFromZero);
                                if (saleTotalNote == sale.Sum)
                                {
                                    salePrice = salePriceNote;
                                }
                                else
                                {
                                    Quantity = 1;
                                    salePrice = decimal.Round(sale.Sum ?? 0, 2, MidpointRounding.AwayFromZero);
                                }
                                LogInfo($"DoCheque AddItem Calculated Price:{salePriceNote}, Quantity:{Quantity}");
                            }
                            // Both the unit price and the task Sum go to the register in kopecks
                            // through ToPennies.
                            uint price = ToPennies(salePrice);
                            uint totalPrice = ToPennies(sale.Sum.Value);
                            LogInfo($"Sale [{sale.Name}]: p1079 = {price}, p1043 = {totalPrice}, "
                            + "GtinCode = " + sale.GtinCode + ", CommodityCode = " + sale.CommodityCode);

                            // The VAT code comes from the sale's TaxId, or from the configured tax
                            // items when TaxId is blank; see GetVatId.
                            uint p1199 = (uint)GetVatId(sale);
                            // The settlement method and the item category must map to register
                            // codes. An unmapped value stops the whole cheque with the value named
                            // in the message.
                            uint? p1214 = ChequeTransferTypeExtension.MapTransferTypeToRegister(sale.TransferType);
                            if (p1214 == null)
                            {
                                throw new DeviceException("Неизвестный признак способа расчета: ["
                                                          + sale.TransferType + "]");
                            }
                            uint? p1212 = MappingExtension.MapItemCategoryToRegister(sale.ItemCategory);
                            if (p1212 == null)
                            {
                                throw new DeviceException("Неизвестный признак предмета расчета: ["
                                                          + sale.ItemCategory + "]");
                            }
                            #region 2108 = Мера количества предмета расчета
                            // The measure code starts from the product's measuring unit. The FFD
                            // 1.2 unit overrides it when Ffd12 is present, and tag2108 from the
                            // marking code overrides both.
                            IProduct product = PluginContext.Operations.TryGetProductById(sale.ProductId);
                            int p2108 = 0;
                            if (product != null)
                            {
                                p2108 = MeasureUnitExtension.MeasureUnitToRegister(product);
                            }

                            if (sale.Ffd12 != null)
                            {
                                p2108 = sale.Ffd12.Unit; // FFD 1.2 Unit Of Measurement Id
                            }
                            #endregion 2108 = Мера количества предмета расчета
                            uint p2102 = 0;
                            // The default quantity text is sale.Amount.ToString(), which depends
                            // on the current culture. The marking code's tag1023, when present,
                            // replaces it.
                            string p1023_String = sale.Amount.ToString();   // Количество (с точностью до 3 знаков) от 0.001 до 99999.999

                            // An empty MKData is kept for unmarked items, so the tag2108 and
                            // tag1262 checks after the marking block simply find nothing.
                            GetMarkingDataExtension.MKData markingData = new GetMarkingDataExtension.MKData();
                            if (product != null)
                            {
                                LogInfo("DoCheque, Step 1: Current Product: " + product.Name);
                                LogInfo("DoCheque, Step 2: Check [M]");
                                // The marking commands run only for a product found in the
                                // catalogue that has a marking code, in this order: AddItemMark,
                                // GetTestReqKM, SaveItemMark, AddItemMarkA. AddItem for the
                                // position follows after the block.
                                try
                                {
                                    if (!string.IsNullOrEmpty(sale.Ffd12.MarkingCode))
                                    {
                                        markingData = GetMarkingDataExtension.GetMarkingData(sale.Ffd12.MarkingCode);
                                        LogInfo("DoCheque, Step 3, MarkingCodeData: " + sale.Ffd12.MarkingCode);

                                        // Here p2000 is built from the tag2000 part of the parsed
                                        // marking data, whereas the correction path starts from
                                        // the raw marking code.
                                        string p2000 = Utils.Create2000TagValue(markingData.tag2000);
                                        // setMeasure is 1 by default and becomes 2 once a nonzero
                                        // measure code is known.
                                        uint setMeasure = 1;
                                        if (!string.IsNullOrEmpty(markingData.tag2108))
                                        {
                                            p2108 = int.Parse(markingData.tag2108);
                                        }
                                        if (!string.IsNullOrEmpty(markingData.tag1023))
                                        {
                                            p1023_String = markingData.tag1023;
                                        }
                                        if (p2108 != 0)
                                        {
                                            setMeasure = 2;
                                        }

                                        AddItemMarkCommand markCommand = new AddItemMarkCommand(p2000, setMeasure, p2102, p1023_String, p2108)
                                        {
                                            P2000 = p2000,
                                            P2003 = setMeasure,
                                            P1023 = p1023_String
                                        };

                                        // Fractional quantity rules: Unit 0 with no numerator and
                                        // denominator makes the item fractional with 1/1. Unit 0
                                        // with both set uses them but keeps the IsFractionalAmount
                                        // flag. A nonzero Unit is never fractional, and neither is
                                        // a marking code that carries tag1023.
                                        bool isFractional = sale.Ffd12.IsFractionalAmount ?? false;
                                        int amountNumerator = 1;
                                        int amountDenominator = 1;
                                        if (sale.Ffd12.Unit == 0
                                            && sale.Ffd12.AmountDenominator is null
                                            && sale.Ffd12.AmountNumerator is null)
                                        {
                                            isFractional = true;
                                        }
                                        else if (sale.Ffd12.Unit == 0
                                            && sale.Ffd12.AmountDenominator is not null
                                            && sale.Ffd12.AmountNumerator is not null)
                                        {
                                            amountDenominator = sale.Ffd12.AmountDenominator.Value;
                                            amountNumerator = sale.Ffd12.AmountNumerator.Value;
                                        }
                                        else if (sale.Ffd12.Unit != 0)
                                        {
                                            isFractional = false;
                                        }

                                        if (!string.IsNullOrEmpty(markingData.tag1023))
                                            isFractional = false;

                                        string measuredUnit_Numerator = amountNumerator.ToString();          // Числитель дробной расчетной единицы. Должен быть целым положительным числом и не равен нулю
                                        string measuredUnit_Denominator = amountDenominator.ToString();      // Знаменатель дробной расчетной единицы. Должен быть целым положительным числом и не равен нулю

                                        // The fraction is attached only for items without a
                                        // measure code, for which setMeasure is already 1.
                                        if (isFractional && p2108 == 0)
                                        {
                                            markCommand.SetMeasuredUnit(
                                                measuredUnit_Numerator,
                                                measuredUnit_Denominator
                                            );
                                            setMeasure = 1;
                                        }
                                        _spark.AddItemMark(markCommand);

                                        // The code check request repeats the same setMeasure and
                                        // quantity text that were given to AddItemMark.
                                        GetTestReqKMCommand requestTestKM = new GetTestReqKMCommand(setMeasure.ToString(), p1023_String.ToString())
                                        {
                                            P1023 = p1023_String.ToString(),
                                            P2003 = setMeasure.ToString()
                                        };
                                        _spark.GetTestReqKM(requestTestKM);

                                        SaveItemMarkCommand saveCommand = new SaveItemMarkCommand();
                                        _spark.SaveItemMark(saveCommand);

                                        // Процесс реализации предмета расчёта;
                                        // 1 – приход;
                                        // 2 – расход;
                                        // 3 – возврат прихода;
                                        // 4 – возврат расхода;
                                        // 5 – возврат продажи;
                                        // 6 – возврат покупки.
                                        string tag2007 = "1";
                                        // Refunds get "3" instead of "1", and a nonzero measure
                                        // code moves these to "2" and "4". For example, a refund
                                        // of an item with measure code 11 sends "4".
                                        if (chequeTask.IsRefund)
                                            tag2007 = "3";

                                        if (p2108 != 0)
                                        {
                                            tag2007 = "2";
                                            if (chequeTask.IsRefund)
                                                tag2007 = "4";
                                        }


                                        AddItemMarkACommand addItemMarkCommand = new AddItemMarkACommand();
                                        addItemMarkCommand.SetTag2007(p2000, tag2007);
                                        _spark.AddItemMarkA(addItemMarkCommand);
                                    }

                                }
                                catch when (sale.Ffd12 == null)
                                {
                                    LogInfo("DoCheque, Step 4: Check [M] Failed, No [M] Found in Product: " + product.Name);
                                }
                            }

                            // tag2108 from the marking data is applied again here, so the measure
                            // code sent with AddItem matches the one given to AddItemMark.
                            if (!string.IsNullOrEmpty(markingData.tag2108))
                            {
                                p2108 = int.Parse(markingData.tag2108);
                            }

                            // The item goes to the register with the reconciled quantity, the
                            // price and total in kopecks and the VAT code. P2108 is set both
                            // through the constructor and the initializer.
                            var registerSale = new AddItemCommand(sale.Name, p2108, Quantity, price,
                                totalPrice, p1199)
                            {
                                P1212 = p1212.Value,
                                P1214 = p1214.Value,
                                P2108 = p2108
                            };

                            // For a contractor, the agent taxpayer id and agent sign "5" are sent.
                            // Name and phone are added only when either one is non-empty, and a
                            // phone without a leading "+" gets one prepended.
                            if (sale.Contractor != null)
                            {
                                registerSale.P1226 = sale.Contractor.TaxpayerId;
                                registerSale.P1222 = "5"; // Тег1222 Признак агента по предмету расчета - прочее
                                if (!string.IsNullOrEmpty(sale.Contractor.Name) || !string.IsNullOrEmpty(sale.Contractor.PhoneNumber))
                                {
                                    var phoneNumber = string.IsNullOrEmpty(sale.Contractor.PhoneNumber) || sale.Contractor.PhoneNumber.StartsWith("+") ? 
                                        sale.Contractor.PhoneNumber : sale.Contractor.PhoneNumber.Insert(0, "+");
                                    registerSale.SetContractor(sale.Contractor.Name, phoneNumber);
                                }
                            }
                            // tag1162 КИ для маркированной продукции
                            if (!string.IsNullOrEmpty(sale.CommodityCode))
                            {
                                LogInfo("DoCheque Parsing CommodityCode from: " + sale.CommodityCode);
                                string markingTypeCode = sale.CommodityCode.Substring(0, 4);
                                Int64 gtinCode = Convert.ToInt64(sale.CommodityCode.Substring(4, 12), 16);
                                string commodityCode = Utils.ConvertHex(sale.CommodityCode.Substring(16));
                                LogInfo(string.Format("DoCheque Create1162TagValue markingTypeCode:{0}, gtinCode:{1}, commodityCode:{2}",
                                    markingTypeCode, gtinCode, commodityCode));
                                registerSale.P1162 = Utils.Create1162TagValue(markingTypeCode, gtinCode, commodityCode);
                            }
                            // tag1260 блок данных с информацией импортера, страны производства прослеживаемого товара и номера ГТД.
                            if (!string.IsNullOrEmpty(markingData.tag1262))
                            {
                                registerSale.Set1260Data(markingData.tag1262, markingData.tag1263, markingData.tag1264, markingData.tag1265);
                            }

                            _spark.AddItem(registerSale);
                            // Скидка = сумма товарных позиций
                            if (sale.DiscountSum != decimal.Zero && printdiscount == "Unit")
                            {
                                _spark.AddTXT($"Скидка {sale.DiscountSum}", "000000");
                            }
                            else
                            {
                                p1036 = p1036 + (sale.DiscountSum ?? 0);
                            }

                            // Надбавка = сумма товарных позиций
                            if (sale.IncreaseSum != decimal.Zero && printincrease == "Unit")
                            {
                                _spark.AddTXT($"Надбавка {sale.IncreaseSum}", "000000");
                            }
                            else
                            {
                                increaseSum = increaseSum + (sale.IncreaseSum ?? 0);
                            }
                        }

                        // The phone number and the e-mail each go in their own AddDR command, so a
                        // cheque can carry both.
                        if (!string.IsNullOrEmpty(chequeTask.OfdPhoneNumber))
                        {
                            AddDRCommand addDRCommand = new AddDRCommand(chequeTask.OfdPhoneNumber);
                            addDRCommand.P1008 = chequeTask.OfdPhoneNumber;
                            _spark.AddDR(addDRCommand);
                        }
                        if (!string.IsNullOrEmpty(chequeTask.OfdEmail))
                        {
                            AddDRCommand addDRCommand = new AddDRCommand(chequeTask.OfdEmail);
                            addDRCommand.P1008 = chequeTask.OfdEmail;
                            _spark.AddDR(addDRCommand);
                        }

                        // P1084 data joins the positions and the sale codes with "/". Order 15
                        // with three sales gives "#15@1/2/3". Department "D1", register 2 and
                        // codes 101 and 102 give "#D12@101/102". An empty sales list leaves an
                        // empty string, and Remove(0, 1) then throws.
                        if (useP1084)
                        {
                            string positions = "";
                            string codes = "";
                            // создаем заказ на товары
                            for (int i = 1; i <= chequeTask.Sales.Count; i++)
                            {
                                positions += "/" + i;
                            }
                            string strP2109 = "#" + chequeTask.OrderNumber + "@" + positions.Remove(0, 1);

                            foreach (ChequeSale sale in chequeTask.Sales)
                            {
                                codes += "/" + sale.Code;
                            }
                            string departmentCode = PluginContext.Operations.GetHostRestaurant().DepartmentCode;
                            ICashRegisterInfo currentCashRegisterInfoObject = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault()?.CashRegister;
                            string strP2110 = "#" + departmentCode + currentCashRegisterInfoObject.Number + "@" + codes.Remove(0, 1);

                            AddDRCommand addP1084 = new AddDRCommand();
                            addP1084.SetP1084(
                                p2109: strP2109,
                                p2110: strP2110
                            );
                            // регистрация журнала заказов
                            _spark.AddDR(addP1084);
                        }
                    }

                    // The cash part comes straight from the task. The card part is the sum of all
                    // card payments and stays 0 when there are none.
                    decimal p1031 = chequeTask.CashPayment;
                    decimal p1081 = 0;

                    // Итоговая сумма по чеку безналичными
                    if (chequeTask.CardPayments.Count > 0)
                    {
                        p1081 = chequeTask.CardPayments.Sum(p => p.Sum);
                    }

                    // The quantity option travels as a check option to ECh and not per item.
                    uint p1023 = printQuantity ? (uint)1 : 0;
                    decimal discAndIncr = 0;
                    // RoundSum goes to ECh in kopecks only when it is nonzero, the same condition
                    // that switched the device to RoundToRub above.
                    if (chequeTask.RoundSum != null && chequeTask.RoundSum != decimal.Zero)
                    {
                        discAndIncr = ToPennies(chequeTask.RoundSum.Value);
                    }

                    // ECh receives the payment split in kopecks: cash, card, prepayment, credit
                    // and consideration. P1018 is passed as an empty string.
                    EChCommand cmd = new EChCommand(
                        checkOptions: p1023,
                        roundSum: discAndIncr,
                        p1031: ToPennies(p1031),
                        p1081: ToPennies(p1081),
                        p1018: ""
                    )
                    {
                        P1215 = ToPennies(chequeTask.PrepaymentSum),
                        P1216 = ToPennies(chequeTask.CreditSum),
                        P1217 = ToPennies(chequeTask.ConsiderationSum)
                    };

                    // The total discount and increase lines are added before ECh so they print
                    // inside the cheque body.
                    if (printdiscount == "Total" && p1036 != 0)
                    {
                        _spark.AddTXT($"Скидка {p1036}", "000000");
                    }

                    if (printincrease == "Total" && increaseSum != 0)
                    {
                        _spark.AddTXT($"Надбавка {increaseSum}", "000000");
                    }

                    // ECh comes before the trailing text, and CCh follows it, so any text after
                    // the cheque is printed before the cheque is closed.
                    _spark.ECh(cmd);

                    // Текст-рекламка после чека
                    if (!string.IsNullOrEmpty(chequeTask.TextAfterCheque.Markup.ToString()))
                    {
                        string textAfterSaleText = chequeTask.TextAfterCheque.Markup.ToString();
                        if (!useTextBlocks)
                        {
                            PrintTextInternal(textAfterSaleText, true);
                        }
                        else
                        {
                            IEnumerable<string> requestedTextBlocks = SplitDocToBlocksByTag(textAfterSaleText, 1900);

                            List<string> blocks = requestedTextBlocks.ToList();
                            for (int i = 0; i < blocks.Count; i++)
                            {
                                PrintTextInternal(blocks[i], true, true, i == blocks.Count - 1, i == 0);
                            }
                        }
                    }

                    // CCh closes the cheque and returns the document number, the fiscal sign and
                    // the fiscal date and time. GetFNSt is then read for the fiscal storage number
                    // P1041.
                    var cch = _spark.CCh();

                    var stat = _spark.GetFNSt();

                    // Закрытие чека и получение номера документа и фискального признака документа
                    p1036 = cch.Fd; // Порядковый номер фискального документа
                    documentSign = cch.Fp.ToString(); // Фискальный признак документа
                    // The time loses its last three characters, so "12:34:56" becomes "12:34",
                    // joined to the date with a "T".
                    string fiscalDT = cch.DateFd.ToString() + "T" + (cch.TimeFd.Substring(0, cch.TimeFd.Length - 3));
                    string FN = stat.P1041;
                    LogInfo($"DoCheque End Of Cheque (CCh), FN: {FN}, FD: {p1036}, FPD: {documentSign}, fiscalDT: {fiscalDT}");
                    // The fiscal data is stored on the order as JSON under "FiscalData". Any error
                    // is swallowed, because the cheque is already registered in the fiscal storage
                    // at this point.
                    FiscalData fiscalData = new FiscalData() { FN = FN, FD = p1036.ToString(), FPD = documentSign, FiscalDateTime = fiscalDT };
                    try
                    {
                        operationService.AddOrderExternalData("FiscalData",
                                                              new ExternalDataItem(JsonConvert.SerializeObject(fiscalData), true),
                               operationService.TryGetOrderById(chequeTask.OrderId), operationService.GetDefaultCredentials());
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

                // Печать чека

                bool tryPrintAgain = true;
                bool printError = false;
                if (MustPrint)
                {
                    int attempt = 1;
                    LogInfo($"DoCheque goto check Close. printError: {printError}, tryPrintAgain: {tryPrintAgain}");
                    while (tryPrintAgain)
                    {
                        LogInfo($"DoCheque tryPrintAgain: {tryPrintAgain}, attempt: {attempt}");
                        try
                        {
                            if (!chequeTask.IsOfdElectronicChequeOnly)
                            {
                                LogInfo($"DoCheque IsOfdElectronicChequeOnly: {chequeTask.IsOfdElectronicChequeOnly}");
                                if (printError)
                                {
                                    _spark.Print();
                                    tryPrintAgain = false;
                                    LogInfo($"DoCheque Print (Print). PrintError {printError}, tryPrintAgain: {tryPrintAgain}");
                                }
                                else
                                {
                                    documentSign = _spark.FCh().Fp.ToString(); // Фискальный признак документа
                                    tryPrintAgain = false;
                                    LogInfo($"DoCheque Close Check (FCh). PrintError {printError}, tryPrintAgain: {tryPrintAgain}");
                                }
                            }
                            else
                            {
                                LogInfo($"DoCheque IsOfdElectronicChequeOnly: {chequeTask.IsOfdElectronicChequeOnly}");
                                documentSign = _spark.FCh().Fp.ToString(); // Фискальный признак документа
                                tryPrintAgain = false;
                            }
                            attempt = attempt + 1;
                        }
                        catch (Exception ex)
                        {
                            this.LogException(ex);

                            KktRcErrorException exLocalError = ex as KktRcErrorException;
                            if (exLocalError != null)
                            {
                                // Without the NPE ignore option, any KKT code from 500 to 600
                                // marks a print error. With it, the same range counts except 506,
                                // which is paper running low. A code outside the range, or another
                                // exception type, leaves the next attempt on FCh.
                                if (!npeErrorIgnore)
                                {
                                    if (exLocalError.Kktrc >= 500) // если ничего не игнорится - любая ошибка требует доработки печати
                                        if (exLocalError.Kktrc <= 600)
                                            printError = true;
                                }
                                else
                                {
                                    if ((exLocalError.Kktrc >= 500) && (exLocalError.Kktrc <= 600)) // если игнорится ошибка кончилась бумага - такая ошибка пройдет
                                        if (exLocalError.Kktrc != 506)
                                            printError = true;
                                }
                            }

                            // The message includes the fiscal document number from CCh, because
                            // the document is already saved when printing fails.
                            string errorMessage = $"{ex.Message}\n\nФиск. документ №{p1036} оформлен и сохранен в ФН.\nУстраните проблему и снова распечатайте чек.";
                            var currentRegisterResult = GetCashRegisterData();

                            currentRegisterResult.DocumentSign = documentSign;
                            currentRegisterResult.Success = false;
                            currentRegisterResult.Message = errorMessage;

                            // Declining returns a result with Success false, the last known fiscal
                            // sign and the message. Accepting repeats the loop.
                            tryPrintAgain = viewManager.ShowYesNoPopup("Ошибка печати ФД", errorMessage + " + \n\nРаспечатать чек?");
                            if (!tryPrintAgain) //save result and process
                                return currentRegisterResult;
                        }
                    }
                }

                LogInfo("DoCheque Ok");
                // The successful path returns fresh device data from GetCashRegisterData.
                return GetCashRegisterData();
            });
        }

        private int GetVatId(ChequeSale sale)
        {
            // A missing Vat counts as zero percent.
            return GetVatId(sale.TaxId, sale.Vat ?? decimal.Zero, sale.IsTaxable, sale.IsCalculated);
        }

        private int GetVatId(CashRegisterVatData taskVatData)
        {
            return GetVatId(taskVatData.TaxId, taskVatData.TaxPercent, taskVatData.IsTaxable, taskVatData.IsCalculated);
        }
        /// <summary>
        /// Get Vat Id
        /// </summary>
        /// <param name="vatId"></param>
        /// <param name="vatPercent"></param>
        /// <param name="isTaxable"></param>
        /// <param name="isCalculated"></param>
        /// <returns></returns>
        private int GetVatId(string vatId, decimal vatPercent, bool isTaxable, bool isCalculated)
        {
            // With a blank TaxId, the first configured tax item with the same taxable and
            // calculated flags is used. The percent must also match, but only for taxable items.
            // Its TaxId must parse as an integer, and no match throws DeviceException. For
            // example, a taxable 20 percent sale picks the first taxable item with TaxPercent 20.
            if (string.IsNullOrWhiteSpace(vatId))
            {
                var taxItem = sparkSettings.FiscalRegisterTaxItems.FirstOrDefault(vatData =>
                    vatData.IsTaxable == isTaxable
                    && vatData.IsCalculated == isCalculated
                    && (!isTaxable || vatData.TaxPercent == vatPercent));

                if(taxItem != null)
                {
                    return int.Parse(taxItem.TaxId);
                }

                LogInfo($"Не найден налог с процентной ставкой: {vatPercent},taxable:{isTaxable}");
                throw new DeviceException("Не найден налог");
            }
            else
            {
                // A non-blank TaxId is used directly when it parses as an integer, and anything
                // else is refused with a DeviceException.
                int parsedVatId;
                if (int.TryParse(vatId, out parsedVatId))
                {
                    return parsedVatId;
                }

                LogInfo($"Неверный налог со значением: {vatId}");
                throw new DeviceException("Налог не найден");
            }
        }

        public CashRegisterResult GetCashRegisterData()
        {
            LogInfo();
            try
            {
                // The result draws on five device reads: shift counters, document number, clock,
                // printer state and FN status. Any failure is rethrown as DeviceException.
                GetShStatResult statusRequestResponse = _spark.GetShStat(1u, 0u);
                GetDocStatResult documentNumberResponse = _spark.GetDocStat();
                GetDtResult getDtSparkResult = _spark.GetDt();
                GetPrnStResult printerParams = _spark.GetPrnSt();
                GetFNStResult currentFnStatus = _spark.GetFNSt();

                // Cash in the register is income minus refund in rubles. An income total of 150000
                // with a refund of 20000 kopecks gives 1500 − 200 = 1300. Without income counters
                // the value is null and is later set to 0.
                decimal? cashSum = FromPennies(statusRequestResponse.Income?.Total?.Gt);
                if (statusRequestResponse.Refund?.Total?.Gt is not null)
                {
                    cashSum -= FromPennies(statusRequestResponse.Refund?.Total?.Gt);
                }

                int shiftNumber = (int)statusRequestResponse.Shift;
                // The serial number comes from the cached registration data, not from a fresh
                // device read.
                string deviceSerialNumber = currentRegisterData.P1013;
                int? receiptNumber = (int?)statusRequestResponse.Income?.Count;
                string docnumber = documentNumberResponse.N.ToString();
                string datetime = getDtSparkResult.Dt;

                // Only these three printer codes are looked at. They raise host messages that last
                // 30 seconds, and only the paper-low case is passed into the result.
                bool paperNearTheEndError = printerParams.Kktrc == 506;  // Device need more paper :: Бумага заканчивается
                bool coverOpenErrorReceived = printerParams.Kktrc == 501; // Device Cover Open :: Открыта крышка фискальника
                bool noPaperErrorReceived = printerParams.Kktrc == 500; // Device cant work without paper :: Нет бумаги

                string shiftSaleCountForReport = null;

                var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault();
                var currentCashRegisterInfoObject = pointOfSale?.CashRegister;

                if (paperNearTheEndError)
                {
                    PluginContext.Operations.AddWarningMessage($"На Кассе N: '{currentCashRegisterInfoObject.Number}' заканчивается бумага", DeviceName, TimeSpan.FromSeconds(30));
                }

                if (noPaperErrorReceived)
                {
                    PluginContext.Operations.AddErrorMessage($"На Кассе N: '{currentCashRegisterInfoObject.Number}' нет бумаги", DeviceName, TimeSpan.FromSeconds(30));
                }

                if (coverOpenErrorReceived)
                {
                    PluginContext.Operations.AddErrorMessage($"На Кассе N: '{currentCashRegisterInfoObject.Number}' открыта крышка", DeviceName, TimeSpan.FromSeconds(30));
                }

                string fiscalStorageNumber = currentFnStatus.P1041.ToString();

                #region payinCashSum
                // The pay-in record is looked up by the shift number just read. When found,
                // devicePayInCashSum becomes PayIn minus PayOut; when missing, the field keeps its
                // earlier value.
                Orders cash = PluginHelpers.SparkContext.FindCash(shiftNumber);
                decimal PayIn = cash?.PayIn ?? 0;
                decimal PayOut = cash?.PayOut ?? 0;
                if (cashSum is null)
                    cashSum = 0;
                if (cash != null)
                {
                    devicePayInCashSum = (PayIn - PayOut);
                }
                // Refunded P1136 defaults to 0. checkOrderDeposited is the income P1136 in rubles
                // plus net pay-ins. With income 100000, net pay-in 500 and refund 10000 kopecks,
                // the result is 1000 + 500 − 100 = 1400. A null income P1136 makes both sums null.
                decimal? otherRefund = statusRequestResponse.Refund?.Total?.P1136 ?? 0;
                decimal? checkOrderDeposited = FromPennies(statusRequestResponse.Income?.Total?.P1136) + devicePayInCashSum;
                decimal? ItogSum = FromPennies(otherRefund);
                decimal? sdachaSum = checkOrderDeposited - ItogSum;
                #endregion payinCashSum

                // The arguments are positional in the order the CashRegisterResult constructor
                // expects. shiftSaleCountForReport and one other slot are always null here.
                return new CashRegisterResult(sdachaSum, cashSum, shiftNumber, deviceSerialNumber, docnumber, receiptNumber, null, datetime, shiftSaleCountForReport, fiscalStorageNumber, paperNearTheEndError);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw new DeviceException(ex.Message);
            }
        }

        /// <summary>
        /// При Вызове Этой функции
        /// </summary>
        /// <param name="cafeSession"></param>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
        {
            // The Z report runs inside Utils.WatchTimer, but the method returns the
            // GetCashRegisterData call made after it, read once the shift has been closed.
            Utils.WatchTimer(() =>
            {
                // PrintCashRegisterTape is only logged and is not passed to the device.
                bool printEklzReport = task.PrintCashRegisterTape;
                LogInfo("DoZReport cashierName: [" + cashier.Name
                    + "], cashierTaxpayerId: [" + cashier.TaxpayerId
                    + "], printEklzReport: [" + printEklzReport
                    + "]");

                // The shift number is read before closing and is later used to mark that shift
                // closed in SparkContext.
                var state = _spark.GetShStat(1u, 0u);

                try
                {
                    if (useFullCashierName)
                    {
                        string fullCashierName = GetFullCashierNameExtension.GetFullCashierName(cashier);
                        _spark.SetCashier(fullCashierName, cashier.TaxpayerId);
                        LogInfo("ZReport: Full Cashier: " + fullCashierName);
                    }
                    else
                    {
                        _spark.SetCashier(cashier.Name, cashier.TaxpayerId);
                        LogInfo("ZReport: Short Cashier: " + cashier.Name);
                    }

                    GetShStatResult currentStatusRequestResponse = _spark.GetShStat(0u, 0u);

                    // States 1 and 9 are the open states described in GetCashRegisterStatus, so
                    // only an open shift is closed, printing the report only when printing is on.
                    // For a closed shift, a nonzero Previous value from GetPrnSt sends Print.
                    if (currentStatusRequestResponse.State == 1 || currentStatusRequestResponse.State == 9)
                    {
                        _spark.CloseShift(MustPrint);
                    }
                    else
                    {
                        GetPrnStResult printerParams = _spark.GetPrnSt();
                        if (printerParams.Previous != 0)
                        {
                            _spark.Print();
                        }
                    }

                }
                catch (Exception ex)
                {
                    // On failure the SparkContext updates below are skipped, and the shift stays
                    // unmarked there.
                    LogException(ex);
                    throw new DeviceException(ex.Message);
                }
                LogInfo("DoZReport Ok");
                // Очищаем старые данные
                PluginHelpers.SparkContext.UpdateShiftClose((int)state.Shift);
                PluginHelpers.SparkContext.CleanupOldData(5);
            });

            // Возвращаем результат
            return GetCashRegisterData();
        }

        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            // The result object is created outside the timer and filled inside it, because the
            // lambda's return value is not used. A null StatusFields list returns it empty.
            CashRegisterStatus result = new CashRegisterStatus();
            Utils.WatchTimer(() =>
            {
                LogInfo("GetCashRegisterStatus");

                string statusFields = string.Empty;
                if (task.StatusFields != null && task.StatusFields.Count > 0)
                {
                    statusFields = string.Join(", ", task.StatusFields);
                    statusFields = "statusFields: [" + statusFields + "]";
                }
                LogInfo(statusFields);

                try
                {
                    if (task.StatusFields == null)
                    {
                        return result;
                    }
                    string answer = string.Empty;

                    foreach (var statusField in task.StatusFields)
                    {
                        // Each requested field sits in its own try block, so one failed query only
                        // logs and leaves that field at its default while the rest are still
                        // filled.
                        try
                        {
                            // Последний код ошибки ККТ
                            if (statusField == CashRegisterStatusField.ErrorCode)
                            {
                                // These codes are whatever the service kept from its last command.
                                // No new device call is made for them.
                                result.ErrorCode = _spark.LastKktrc;
                                answer = answer + $"ErrorCode:[{result.ErrorCode}] :: ";
                            }

                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }
                        try
                        {
                            if (statusField == CashRegisterStatusField.FnResponseCode)
                            {
                                result.FnResponseCode = _spark.LastRc;
                                answer = answer + $"FnResponseCode:[{result.FnResponseCode}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }
                        try
                        {
                            if (statusField == CashRegisterStatusField.SerialNumber)
                            {
                                result.SerialNumber = currentRegisterData.P1013;
                                answer = answer + $"SerialNumber:[{result.SerialNumber}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }
                        try
                        {
                            if (statusField == CashRegisterStatusField.RegisterDateTime)
                            {
                                DateTime sparkDateTime;
                                DateTime.TryParse(_spark.GetDt().Dt, out sparkDateTime);
                                result.RegisterDateTime = sparkDateTime;
                                answer = answer + $"RegisterDateTime:[{result.RegisterDateTime}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }
                        try
                        {
                            if (statusField == CashRegisterStatusField.SessionStatus || statusField == CashRegisterStatusField.SessionNumber
                                || statusField == CashRegisterStatusField.CashSumInRegister || statusField == CashRegisterStatusField.SalesCount
                                || statusField == CashRegisterStatusField.SalesSum || statusField == CashRegisterStatusField.RefundsCount
                                || statusField == CashRegisterStatusField.RefundsSum || statusField == CashRegisterStatusField.NonCashPaymentsSum
                                || statusField == CashRegisterStatusField.CashPaymentSum)
                            {
                                var shiftStatusResult = _spark.GetShStat(1u, 0u);
                                // Device state 9 is reported as 2, and 0 and 1 pass through,
                                // following the mapping in the comments below.
                                result.SessionStatus = (int)(shiftStatusResult.State == 9 ? 2 : shiftStatusResult.State);
                                                     // 1 - На кассе открыта смена и false (смена не превысила 24 часа)
                                                     // = SessionStatus.Opened;
                                                     // 0 - На кассе закрыта смена
                                                     // = SessionStatus.Closed;
                                                     // 9 - На кассе открыта смена и true (смена превысила 24 часа)
                                                     // = SessionStatus.OpenBeyond24Hours;
                                result.SessionNumber = (int)shiftStatusResult.Shift; // Номер смены
                                answer = answer + $"SessionStatus:[{result.SessionStatus}] :: ";
                                answer = answer + $"SessionNumber:[{result.SessionNumber}] :: ";

                                #region Shift Counters
                                // With sales in the shift, cash is income P1136 plus net pay-ins
                                // minus refund P1136, and non-cash is income P1138 minus refund
                                // P1138. Income P1136 of 50000 kopecks, 200 net pay-in and a 5000
                                // refund give 500 + 200 − 50 = 650. With no sales, cash is just
                                // the net pay-in.
                                if (shiftStatusResult.Income != null && shiftStatusResult.Income.Count > 0)
                                {
                                    if (shiftStatusResult.Refund?.Total?.P1136 is null)
                                        result.CashPaymentSum = (double?)FromPennies(shiftStatusResult.Income.Total.P1136) + (double?)devicePayInCashSum;
                                    else
                                        result.CashPaymentSum = (double?)FromPennies(shiftStatusResult.Income.Total.P1136) + (double?)devicePayInCashSum - (double?)FromPennies(shiftStatusResult.Refund.Total.P1136);

                                    if (shiftStatusResult.Refund?.Total?.P1138 is null)
                                        result.NonCashPaymentsSum = (double?)FromPennies(shiftStatusResult.Income.Total.P1138);
                                    else
                                        result.NonCashPaymentsSum = (double?)FromPennies(shiftStatusResult.Income.Total.P1138) - (double?)FromPennies(shiftStatusResult.Refund.Total.P1138);

                                    result.SalesCount = (int)(shiftStatusResult.Income.Count);
                                    result.SalesSum = (double?)FromPennies(shiftStatusResult.Income.Total.Gt);
                                }
                                else
                                {
                                    result.CashPaymentSum = 0.0 + (double?)devicePayInCashSum;
                                    result.NonCashPaymentsSum = 0.0;
                                    result.SalesCount = 0;
                                    result.SalesSum = 0.0;
                                }

                                answer = answer + $"CashPaymentSum:[{result.CashPaymentSum}] :: ";
                                answer = answer + $"NonCashPaymentsSum:[{result.NonCashPaymentsSum}] :: ";
                                answer = answer + $"SalesCount:[{result.SalesCount}] :: ";
                                answer = answer + $"SalesSum:[{result.SalesSum}] :: ";

                                // Refund count and sum are zero when the shift has no refund
                                // counters or a count of zero.
                                if (shiftStatusResult.Refund != null && shiftStatusResult.Refund.Count > 0)
                                {
                                    result.RefundsCount = (int)(shiftStatusResult.Refund.Count);
                                    result.RefundsSum = (double?)FromPennies(shiftStatusResult.Refund.Total.Gt);
                                }
                                else
                                {
                                    result.RefundsCount = 0;
                                    result.RefundsSum = 0.0;
                                }

                                answer = answer + $"RefundsCount:[{result.RefundsCount}] :: ";
                                answer = answer + $"RefundsSum:[{result.RefundsSum}] :: ";
                                #endregion Shift Counters
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }

                        try
                        {
                            // These values come from the cached registration data, with no device
                            // call. SerialNumber is also filled by the earlier SerialNumber block.
                            if (statusField == CashRegisterStatusField.OfdOrgName || statusField == CashRegisterStatusField.OfdSalesAddress
                                || statusField == CashRegisterStatusField.RegistrationNumber || statusField == CashRegisterStatusField.SerialNumber
                                || statusField == CashRegisterStatusField.OfdTaxpayerIdNumber)
                            {
                                result.OfdOrgName = currentRegisterData.P1048;

                                result.OfdSalesAddress = currentRegisterData.P1009;


                                result.RegistrationNumber = currentRegisterData.P1037;
                                result.SerialNumber = currentRegisterData.P1013;

                                result.OfdTaxpayerIdNumber = currentRegisterData.P1018;

                                answer = answer + $"OfdOrgName:[{result.OfdOrgName}] :: ";
                                answer = answer + $"OfdSalesAddress:[{result.OfdSalesAddress}] :: ";
                                answer = answer + $"RegistrationNumber:[{result.RegistrationNumber}] :: ";
                                answer = answer + $"SerialNumber:[{result.SerialNumber}] :: ";
                                answer = answer + $"OfdTaxpayerIdNumber:[{result.OfdTaxpayerIdNumber}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }

                        try
                        {
                            if (statusField == CashRegisterStatusField.OfdBufferedDocuments || statusField == CashRegisterStatusField.IsOfdConnected)
                            {
                                // The OFD queue length is reported as-is, and any nonzero OFDSt
                                // counts as connected.
                                GetOFDStResult currentOFD = _spark.GetOFDSt();
                                result.OfdBufferedDocuments = (int)currentOFD.Count;
                                result.IsOfdConnected = currentOFD.OFDSt != 0 ? true : false;

                                answer = answer + $"OfdBufferedDocuments:[{result.OfdBufferedDocuments}] :: ";
                                answer = answer + $"IsOfdConnected:[{result.IsOfdConnected}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }

                        try
                        {
                            // The fiscal storage is reported present unless GetFNSt throws
                            // RcErrorException with Rc 11. Any other exception goes to the outer
                            // catch and leaves the value true, since it was set before the call.
                            if (statusField == CashRegisterStatusField.FiscalStorage)
                            {
                                try
                                {
                                    result.FiscalStorage = true;
                                    _spark.GetFNSt();
                                }
                                catch (RcErrorException ex) when (ex.Rc == 11)
                                {
                                    result.FiscalStorage = false;
                                    LogInfo("CashRegisterStatusField.FiscalStorage: [" + ex.Message + "]");
                                }

                                answer = answer + $"FiscalStorage:[{result.FiscalStorage}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }
                        try
                        {
                            if (statusField == CashRegisterStatusField.OfdDocumentNumber)
                            {
                                GetFNStResult fnst = _spark.GetFNSt();
                                // The OFD document number is the Fdn counter from the FN status.
                                result.OfdDocumentNumber = (int)fnst.Fdn;
                                answer = answer + $"OfdDocumentNumber:[{result.OfdDocumentNumber}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }

                        try
                        {
                            // The lifetime sales total adds the current shift's income to the FN
                            // statistics read with GetFNStat(2u). An FN total of 1000000 kopecks
                            // and a shift income of 30000 give 10000 + 300 = 10300 rubles.
                            if (statusField == CashRegisterStatusField.SalesSumTotal)
                            {
                                GetFNStatResult fnstat = _spark.GetFNStat(2u);
                                GetShStatResult currentStatusRequestResponse = _spark.GetShStat(1u, 0u);
                                double? income;
                                if (currentStatusRequestResponse.Income.Count == 0)
                                    income = 0.0;
                                else
                                    income = (double?)FromPennies(currentStatusRequestResponse.Income.Total.Gt);

                                if (fnstat.Income.Total != null)
                                    result.SalesSumTotal = (double?)FromPennies(fnstat.Income.Total.Gt) + income;
                                else
                                    result.SalesSumTotal = income;

                                answer = answer + $"SalesSumTotal:[{result.SalesSumTotal}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }

                        try
                        {
                            // Cancel counters are always zero, since cancellation cheques are
                            // refused in DoCheque.
                            if (statusField == CashRegisterStatusField.CancelSum || statusField == CashRegisterStatusField.CancelCount)
                            {
                                result.CancelSum = 0.0;
                                result.CancelCount = 0;
                                answer = answer + $"CancelSum:[{result.CancelSum}] :: ";
                                answer = answer + $"CancelCount:[{result.CancelCount}] :: ";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }
                    }

                    LogInfo(answer);

                    return result;
                }
                catch (Exception ex)
                {
                    LogException(ex);
                    throw new DeviceException(ex.Message);
                }
            });

            return result;
        }

        /// <summary>
        /// При Вызове Этой функции
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            Utils.WatchTimer(() =>
            {
                string cashierName = "";
                string cashierTaxpayerId = "";

                // Without a cashier the report runs under a fixed administrator name with an empty
                // taxpayer id.
                if (cashier == null)
                {
                    cashierName = "Администратор";
                    LogInfo("DoXReport cashierName: [" + cashierName
                            + "], cashierTaxpayerId: [" + cashierTaxpayerId
                            + "]");
                }
                else
                {
                    if(useFullCashierName)
                    {
                            cashierName = GetFullCashierNameExtension.GetFullCashierName(cashier);
                    }
                    else
                    {
                            cashierName = cashier.Name;
                    }

                    cashierTaxpayerId = cashier.TaxpayerId;
                    LogInfo("DoXReport cashierName: [" + cashierName
                            + "], cashierTaxpayerId: [" + cashierTaxpayerId
                            + "]");
                }

                try
                {
                    LogInfo("DoXReport Cashier: " + cashierName);
                    _spark.SetCashier(cashierName, cashierTaxpayerId);
                    // The X report is this shift status call, the only one in this class whose
                    // second argument is 1. GetCashRegisterData is called again after the timer,
                    // so the result read inside is discarded.
                    _spark.GetShStat(1u, 1u);

                    LogInfo("DoXReport Ok");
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

        CashRegisterResult ICashRegister.PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager)
        {
            Utils.WatchTimer(() =>
            {
                string docContent = task.Document.Markup.ToString();
                // This is the non-fiscal path. With blocks, only the first block may cancel a
                // pending document and only the last closes the non-fiscal document, so all blocks
                // print into one document.
                if (!useTextBlocks)
                {
                    PrintTextInternal(docContent);
                }
                else
                {
                    IEnumerable<string> requestedTextBlocks = SplitDocToBlocksByTag(docContent, 1900);

                    List<string> blocks = requestedTextBlocks.ToList();
                    for (int i = 0; i < blocks.Count; i++)
                    {
                        PrintTextInternal(blocks[i], false, true, i == blocks.Count - 1, i == 0);
                    }
                }
            });

            return GetCashRegisterData();
        }

        private IEnumerable<string> SplitDocToBlocksByTag(string docText, int maxBlockLength)
        {
            // Only the content of the first <doc ...</doc> element is used. The captured group
            // also holds the rest of the opening tag, and markup without a closing </doc> yields
            // no blocks.
            Match match = Regex.Match(docText, "<doc([\\s\\S]*?)<\\/doc>");
            if (!match.Success)
            {
                yield break;
            }

            // Only font lines, barcodes, QR codes, paper cuts and bells are kept, and any text
            // outside these elements is dropped. Singleline mode lets a single element span line
            // breaks.
            var regexp = new Regex("(<f\\d>.*?<\\/f\\d>)|"
                + "(<barcode.*?<\\/barcode>)|(<qrcode.*?<\\/qrcode>)|"
                + "(<papercut\\s*\\/?>)|(<bell\\s*\\/?>)", RegexOptions.Singleline);

            MatchCollection matches = regexp.Matches(match.Groups[1].Value);

            string currentTagType = null;

            var currentBlock = new StringBuilder();

            string firstOpenTag = null;
            string lastCloseTag = null;

            foreach (Match matchedBlock in matches)
            {
                string line = matchedBlock.Value;

                string tagType = null;

                if (line.StartsWith("<f0>"))
                    tagType = "f0";
                else if (line.StartsWith("<f1>"))
                    tagType = "f1";
                else if (line.StartsWith("<f2>"))
                    tagType = "f2";
                else if (line.StartsWith("<barcode"))
                    tagType = "barcode";
                else if (line.StartsWith("<qrcode"))
                    tagType = "qrcode";
                else if (line.StartsWith("<papercut"))
                    tagType = "papercut";
                else if (line.StartsWith("<bell"))
                    tagType = "bell";

                // A barcode, QR code, paper cut or bell flushes the current text block and is then
                // returned alone, so these always print as separate calls.
                if (tagType == "barcode" || tagType == "qrcode" || tagType == "papercut" || tagType == "bell")
                {
                    if (currentBlock.Length > 0)
                    {
                        if (lastCloseTag != null)
                            currentBlock.Append(lastCloseTag);

                        yield return firstOpenTag + currentBlock;

                        currentBlock.Clear();
                        currentTagType = null;
                        firstOpenTag = null;
                        lastCloseTag = null;
                    }
                    yield return line;
                    continue;
                }

                // A change of font closes the current block, so every returned text block holds
                // one font only.
                if (currentTagType != null && tagType != currentTagType)
                {
                    if (currentBlock.Length > 0)
                    {
                        if (lastCloseTag != null)
                            currentBlock.Append(lastCloseTag);

                        yield return firstOpenTag + currentBlock;

                        currentBlock.Clear();
                    }
                    firstOpenTag = null;
                    lastCloseTag = null;
                }

                // A block is flushed when adding the next line would pass maxBlockLength, measured
                // on the line with its tags still on. A single line longer than the limit still
                // goes into a block of its own.
                if (currentBlock.Length + line.Length > maxBlockLength)
                {
                    if (currentBlock.Length > 0)
                    {
                        if (lastCloseTag != null)
                            currentBlock.Append(lastCloseTag);

                        yield return firstOpenTag + currentBlock;

                        currentBlock.Clear();
                    }
                    firstOpenTag = null;
                    lastCloseTag = null;
                }

                // A block is wrapped in the first opening tag and the last closing tag it saw, and
                // the tags inside each line are removed. A non-blank line of at most 56 characters
                // is trimmed, gets one space and, if still under 56 characters, a line break, so
                // "<f0>Total</f0>" becomes "Total " plus a newline.
                if (tagType == "f0" || tagType == "f1" || tagType == "f2")
                {
                    if (firstOpenTag == null)
                    {
                        Match firstTagMatch = Regex.Match(line, "<f\\d>");
                        if (firstTagMatch.Success)
                            firstOpenTag = firstTagMatch.Value;
                    }

                    Match lastTagMatch = Regex.Match(line, "<\\/f\\d>");
                    if (lastTagMatch.Success)
                        lastCloseTag = lastTagMatch.Value;

                    line = Regex.Replace(line, "<f\\d>", string.Empty);
                    line = Regex.Replace(line, "<\\/f\\d>", "");

                    if (!string.IsNullOrWhiteSpace(line) && line.Length <= 56)
                    {
                        line = line.TrimEnd() + " ";
                        if (line.Length < 56)
                            line += "\n";
                    }
                }

                // An <f> tag with a digit other than 0 to 2 matches the pattern but gets no tag
                // type, so it is appended with its tags intact.
                currentBlock.Append(line);
                currentTagType = tagType;
                tagType = null;
            }

            if (currentBlock.Length > 0)
            {
                if (lastCloseTag != null)
                    currentBlock.Append(lastCloseTag);

                // The final block gets its opening tag only if a font line set one; otherwise it
                // is returned as built.
                if (firstOpenTag != null)
                    yield return firstOpenTag + currentBlock;
                else
                    yield return currentBlock.ToString();
            }
        }

        private void PrintTextInternal(string text, bool isFiscal = false, bool textBlockPrint = false, bool isLastBlock = false,
                                       bool isFirstBlock = true)
        {
            LogInfo("PrintText text: " + text);

            string style = "000000"; // Все флаги выключены
            // 000001 - резерв
            // 000002 - резерв
            // 000004 - резерв
            // 000008 - резерв
            // 000010 - резерв
            // 000020 - резерв
            // 000040 - резерв
            // 000080 - резерв
            // 000100 - Font2 Width = 28 (42/28/21/13/10/8/7/6) // эмулируется через <f1>
            // 000200 - Font2 Width = 18 (42/18/14/9/7/6/5/4)   // эмулируется через <f0>
            // 000400 - Двойная высота
            // 000800 - Двойная ширина
            // 001000 - Курсивный
            // 002000 - Подчеркнутый
            // 004000 - Переворот на 180 градусов
            // 008000 - Жирный

            Action nonFiscalDocumentOpen = () =>
            {
                if (isFiscal) return;
                if (_nonFiscalDocumentOpened)
                {
                    return;
                }

                try
                {
                    int stat = _spark.GetDocStat().DStat;
                    if (stat != 0)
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
            };

            // Sends ENonFD only when this class opened a document, then clears the flag so the
            // next printed line opens a new one.
            Action nonFiscalDocumentClose = () =>
            {
                if (isFiscal) return;
                if (!_nonFiscalDocumentOpened)
                {
                    return;
                }

                _spark.ENonFD();
                _nonFiscalDocumentOpened = false;
            };
            try
            {
                // Only a non-fiscal first block checks for a document with DStat 0 and cancels it,
                // resetting the flag. Later blocks of the same job skip this, so they keep
                // printing into the document the first block opened.
                if (isFiscal == false & isFirstBlock == true)
                {
                    int stat = _spark.GetDocStat().DStat;
                    if (stat == 0)
                    {
                        _spark.CancelFD();
                        _nonFiscalDocumentOpened = false;
                    }
                }
                // With printing off, the method returns here, after the cancel step above has
                // already run.
                if (!MustPrint) return;
                // Lines matching any of these patterns are skipped. The bell and logo patterns
                // must be at the start of a line, and the doc tags may appear anywhere in it.
                List<string> exceptLines = new List<string>
                    {
                        "^<bell",
                        "^<logo",
                        "<doc>",
                        "</doc",
                        "<doc />"
                    };

                // In block mode the whole block is one line, so the multi-line patterns below
                // apply; otherwise the text is split on CRLF, CR and LF.
                string[] lines = textBlockPrint ? new[] { text } : text.Split(new[] { "\r\n", "\r", "\n" },
                                                                              StringSplitOptions.None);

                // The register number is printed at the start of each non-fiscal call except for
                // an empty "<doc />". In block mode it therefore appears before every block.
                if (sparkSettings.PrintCashNumber != null && sparkSettings.PrintCashNumber.Value == true
                    && isFiscal == false && text != "<doc />")
                {
                    IPointOfSale pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault();
                    ICashRegisterInfo currentCashRegisterInfoObject = pointOfSale?.CashRegister;
                    LogInfo($"Print \"Касса\": [{currentCashRegisterInfoObject.Number}], Style: {style}", false);
                    nonFiscalDocumentOpen();
                    _spark.AddTXT("Касса: " + currentCashRegisterInfoObject.Number, "000000");
                }

                foreach (string line in lines)
                {
                    bool isSkipLine = false;
                    foreach (string exceptLine in exceptLines)
                    {
                        if (Regex.Match(line, exceptLine).Success)
                        {
                            isSkipLine = true;
                            LogInfo("Skip line: [" + line + "]", false);
                        }
                    }

                    if (!isSkipLine)
                    {
                        // style is not reset between lines, so a plain line after an f0, f1 or f2
                        // line prints in that font's style.
                        string regularExp = "^\\s*<f0>(?<Line>.*)</f0>$";
                        if (textBlockPrint)
                            regularExp = "^\\s*<f0>(?<Line>[\\s\\S]*?)</f0>$";

                        Match match = Regex.Match(line, regularExp);
                        if (match.Success)
                        {
                            style = "000200"; // Font2 Width = 18 (42/18/14/9/7/6/5/4)
                            LogInfo("Print f0 line: [" + match.Groups["Line"].Value + "], Style: " + style, false);
                            nonFiscalDocumentOpen();
                            _spark.AddTXT(match.Groups["Line"].Value, style);
                            continue;
                        }

                        regularExp = "^\\s*<f1>(?<Line>.*)</f1>$";
                        if (textBlockPrint)
                            regularExp = "^\\s*<f1>(?<Line>[\\s\\S]*?)</f1>$";

                        match = Regex.Match(line, regularExp);
                        if (match.Success)
                        {
                            // An f1 line containing OPENCD opens the drawer instead of printing.
                            // It does not open a non-fiscal document and leaves the style
                            // unchanged.
                            if (match.Groups["Line"].Value.Contains("OPENCD"))
                            {
                                LogInfo("Open drawer (Emulation).", false);
                                _spark.OpenCdrw();
                            }
                            else
                            {
                                style = "000100"; // Font2 Width = 28 (42/28/21/13/10/8/7/6)
                                LogInfo("Print f1 line: [" + match.Groups["Line"].Value + "], Style: " + style, false);
                                nonFiscalDocumentOpen();
                                _spark.AddTXT(match.Groups["Line"].Value, style);
                            }
                            continue;
                        }

                        regularExp = "^\\s*<f2>(?<Line>.*)</f2>$";
                        if (textBlockPrint)
                            regularExp = "^\\s*<f2>(?<Line>[\\s\\S]*?)</f2>$";

                        match = Regex.Match(line, regularExp);
                        if (match.Success)
                        {
                            // The f2 style depends on the SparkFont2Size setting: sizes 1 to 8
                            // each have their own code, and any other value or a missing setting
                            // falls back to "044000".
                            decimal? font2Size = sparkSettings.SparkFont2Size.Value;
                            if (font2Size != null)
                            {
                                switch (font2Size)
                                {
                                    case 1:
                                        style = "011000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                    case 2:
                                        style = "022000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                    case 3:
                                        style = "033000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                    case 4:
                                        style = "044000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                    case 5:
                                        style = "055000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                    case 6:
                                        style = "066000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                    case 7:
                                        style = "077000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                    case 8:
                                        style = "088000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                    default:
                                        style = "044000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                                        break;
                                }
                            }
                            else
                            {
                                style = "044000"; // +Двойная высота +Двойная ширина (21/14/10/7/6/5/4/3)
                            }

                            LogInfo("Print f2 line: [" + match.Groups["Line"].Value + "], Style: " + style, false);
                            nonFiscalDocumentOpen();
                            _spark.AddTXT(match.Groups["Line"].Value, style);
                            continue;
                        }

                        // Barcode data is sent as EAN-13 with the value 50 as the second argument,
                        // and no check of the data is done here.
                        regularExp = "^\\s*<barcode>(?<Data>.*)</barcode>$";
                        match = Regex.Match(line, regularExp);
                        if (match.Success)
                        {
                            string barcodeData = match.Groups["Data"].Value;

                            LogInfo($"Barcode data: [{barcodeData}]", false);
                            nonFiscalDocumentOpen();
                            _spark.AddEAN13(barcodeData, 50);
                            continue;
                        }

                        // The sized QR form is tried before the plain one. small, normal and large
                        // map to versions 1, 3 and 4, and any other size falls back to 3.
                        regularExp = "^\\s*<qrcode size=\"(?<Size>.*)\">(?<Data>.*)</qrcode>$";
                        match = Regex.Match(line, regularExp);
                        if (match.Success)
                        {
                            string qrCodeData = match.Groups["Data"].Value;
                            LogInfo($"QR code data: [{qrCodeData}]", false);

                            nonFiscalDocumentOpen();
                            var qrSize = match.Groups["Size"].Value;
                            uint qrVersionForDrawer = qrSize switch
                            {
                                "small" => 1,
                                "normal" => 3,
                                "large" => 4,
                                _ => 3,
                            };
                            _spark.AddQR(qrCodeData, 100, qrVersionForDrawer, 1);

                            continue;
                        }

                        // A QR code without a size uses version 3, the same as "normal", but the
                        // call passes no fourth argument.
                        regularExp = "^\\s*<qrcode>(?<Data>.*)</qrcode>$";
                        match = Regex.Match(line, regularExp);
                        if (match.Success)
                        {
                            string qrCodeData = match.Groups["Data"].Value;

                            LogInfo($"QR code data: [{qrCodeData}]", false);

                            nonFiscalDocumentOpen();
                            _spark.AddQR(qrCodeData, 100, 3);

                            continue;
                        }

                        // <pulse opens the drawer without opening a non-fiscal document.
                        regularExp = "^<pulse";
                        match = Regex.Match(line, regularExp);
                        if (match.Success)
                        {
                            LogInfo("Open drawer.", false);
                            _spark.OpenCdrw();
                            continue;
                        }

                        // A page cut closes the current non-fiscal document, and the next printed
                        // line opens a new one. In a fiscal cheque the cut is ignored.
                        regularExp = "^\\s*<pagecut";
                        match = Regex.Match(line, regularExp);
                        if (match.Success)
                        {
                            if (!isFiscal)
                            {
                                LogInfo("Cut paper.", false);
                                nonFiscalDocumentClose();
                            }
                            continue;
                        }

                        // Any other line is printed as-is in the current style.
                        LogInfo($"Print simple line: [{line}], Style: ${style}", false);
                        nonFiscalDocumentOpen();
                        _spark.AddTXT(line, style);
                    }
                }
                // The document is closed here only for the last block. A non-block call has
                // isLastBlock false, so there only a <pagecut> line closes it.
                if (lines.Length != 0 && !isFiscal && isLastBlock)
                {
                    nonFiscalDocumentClose();
                    LogInfo("Text printed.");
                }
            }
            catch (Exception ex)
            {
                // Every print failure is logged and rethrown as DeviceException.
                LogException(ex);
                throw new DeviceException(ex.Message);
            }

            LogInfo("PrintText Ok");
        }

        /// <summary>
        /// При открытии смены
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo("DoOpenSession cashierName: [" + cashier.Name
                    + "], cashierTaxpayerId: [" + cashier.TaxpayerId
                    + "]");

            try
            {
                // An already open shift, state 1 or 9, returns current data at once without
                // setting the cashier.
                GetShStatResult result = _spark.GetShStat(1u, 0u);

                if (result.State == 1 || result.State == 9)
                {
                    return GetCashRegisterData();
                }

                if (useFullCashierName)
                {
                    string fullCashierName = GetFullCashierNameExtension.GetFullCashierName(cashier);
                    _spark.SetCashier(fullCashierName, cashier.TaxpayerId);
                    LogInfo("DoOpenSession: Full Cashier: " + fullCashierName);
                }
                else
                {
                    _spark.SetCashier(cashier.Name, cashier.TaxpayerId);
                    LogInfo("DoOpenSession: Short Cashier: " + cashier.Name);
                }
                bool printReportOnOpenShift = sparkSettings.PrintReportOnOpenShift.Value;
                // The opening report is printed only when both PrintReportOnOpenShift and printing
                // are on.
                _spark.OpenShift(printReportOnOpenShift && MustPrint);
                LogInfo("Session opened.");
                return GetCashRegisterData();
            }
            catch (RcErrorException ex)
            {
                LogException(ex);
                // Code 0x14 means the shift is already open; it is swallowed and the method
                // continues to the final GetCashRegisterData. Any other code becomes a
                // DeviceException.
                switch (ex.Rc)
                {
                    case 0x14: //Смена уже открыта
                        break;
                    default:
                        throw new DeviceException(ex.Message);
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw new DeviceException(ex.Message);
            }


            LogInfo("DoOpenSession Ok");
            return GetCashRegisterData();
        }
        
        /// <summary>
        /// При внесении 
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            // The pay-in is never sent to the device. It is written as a SparkContext record for
            // the shift, and the reported cash is adjusted through devicePayInCashSum.
            LogInfo($"DoPayIn not supported in Device; sum: [{task.Sum}], cashierId: [{cashier.Id}]");

            // Получаем информацию о состоянии ККТ
            GetShStatResult statusRequestResponse = _spark.GetShStat(1u, 0u);

            // Register cash is income minus refund totals in rubles, as in GetCashRegisterData,
            // and a missing value becomes 0.
            decimal? cashSum = FromPennies(statusRequestResponse.Income?.Total?.Gt); // Сумма наличных в денежном ящике

            if (statusRequestResponse.Refund?.Total?.Gt is not null)
            {
                cashSum -= FromPennies(statusRequestResponse.Refund?.Total?.Gt);
            }

            int shiftNumber = (int)statusRequestResponse.Shift;      // Номер смены (int)
            // Shift number 0 is stored as the expired flag on the record.
            bool expired = (shiftNumber == 0);   // Z-отчет (bool)

            Orders cash = PluginHelpers.SparkContext.FindCash(shiftNumber);
            decimal PayIn = cash?.PayIn ?? 0;
            decimal PayOut = cash?.PayOut ?? 0;
            if (cashSum is null) cashSum = 0;
            decimal totalPayInSum;
            // The new total adds the existing net pay-in, the new sum and register cash. With
            // PayIn 500, PayOut 100, a 200 pay-in and 1300 cash: 500 + 200 − 100 + 1300 = 1900.
            // Without a record it is just 200 + 1300.
            if (cash != null)
            {
                totalPayInSum = PayIn + task.Sum - PayOut + cashSum.Value;
            }
            else
            {
                totalPayInSum = task.Sum + cashSum.Value;
            }

            decimal? totalSum = FromPennies(statusRequestResponse.Income?.Total?.P1136);
            if (totalSum is null) totalSum = 0;

            // The record gets the pay-in amount, zero pay-out, the new total and the income P1136
            // in rubles.
            Orders order = PluginHelpers.SparkContext.InsertOrder(shiftNumber, expired, task.Sum, 0, totalPayInSum, totalSum);

            LogInfo($"Order added: id={order.Id}, payIn={order.PayIn}");
            LogInfo($"PayIn sum: [{task.Sum}], TotalPayInSum: [{totalPayInSum}]");
            // Subtracting register cash from the stored total leaves only the pay-in part in
            // devicePayInCashSum.
            devicePayInCashSum = order.TotalPayIn - cashSum.Value;

            return GetCashRegisterData();
        }

        /// <summary>
        /// При отриесении
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo($"DoPayOut not supported in Device; sum: [{task.Sum}], cashierId: [{cashier.Id}]");

            // Получаем информацию о состоянии ККТ
            GetShStatResult statusRequestResponse = _spark.GetShStat(1u, 0u);

            decimal? cashSum = FromPennies(statusRequestResponse.Income?.Total?.Gt); // Сумма наличных в денежном ящике

            if (statusRequestResponse.Refund?.Total?.Gt is not null)
            {
                cashSum -= FromPennies(statusRequestResponse.Refund?.Total?.Gt);
            }

            int shiftNumber = (int)statusRequestResponse.Shift;      // Номер смены (int)
            bool expired = (shiftNumber == 0);   // Z-отчет (bool)

            Orders cash = PluginHelpers.SparkContext.FindCash(shiftNumber);
            decimal PayIn = cash?.PayIn ?? 0;
            decimal PayOut = cash?.PayOut ?? 0;
            if (cashSum is null) cashSum = 0;

            decimal totalPayInSum;
            if (cash != null)
            {
                // Same calculation as DoPayIn with the sum taken away. PayIn 500, PayOut 100, a
                // 150 pay-out and 1300 cash give 500 − 100 − 150 + 1300 = 1550. The result is not
                // checked for going below zero.
                totalPayInSum = (PayIn - PayOut - task.Sum + (cashSum.Value));
            }
            else
            {
                totalPayInSum = cashSum.Value - task.Sum;
            }

            decimal? totalSum = FromPennies(statusRequestResponse.Income?.Total?.P1136);
            if (totalSum is null) totalSum = 0;

            // The record gets zero pay-in and the pay-out amount.
            Orders order = PluginHelpers.SparkContext.InsertOrder(shiftNumber, expired, 0, task.Sum, totalPayInSum, totalSum);
            LogInfo($"Order added: id={order.Id}, payIn={order.PayIn}");

            LogInfo($"PayIn Out: [{task.Sum}], TotalPayInSum: [{totalPayInSum}]");
            devicePayInCashSum = order.TotalPayIn - cashSum.Value;
            LogInfo($"PayOut sum: [{task.Sum}], TotalPayInSum: [{devicePayInCashSum}]");
            

            return GetCashRegisterData();
        }

        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            LogInfo("OpenDrawer");

            // The drawer command goes straight to the device, with no try block, so a failure
            // reaches the host unwrapped.
            _spark.OpenCdrw();
            LogInfo("OpenDrawer Ok");
        }

        public bool IsDrawerOpened()
        {
            LogInfo("IsDrawerOpened");

            try
            {
                var response = _spark.CntrlCdrw();

                // Only Drawer 1 returns true; 0 and any other value return false.
                if (response.Drawer == 0)
                {
                    LogInfo("IsDrawerOpened Ok - True");
                    return false;
                }

                if (response.Drawer == 1)
                {
                    LogInfo("IsDrawerOpened NotOk - False");
                    return true;
                }

                LogInfo("IsDrawerOpened Unknown - True");
                return false;
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw new DeviceException(ex.Message);
            }
        }

        public QueryInfoResult GetQueryInfo()
        {
            LogInfo("GetQueryInfo");

            try
            {
                // These four codes are the ones DirectIo handles, and any other code yields an
                // empty result there.
                var commands = new List<SupportedCommand>();
                commands.Add(new SupportedCommand("GetTimeCommand", "Получить время и дату ККТ"));
                commands.Add(new SupportedCommand("PrintLastFdCommand", "Печать последнего ФД из архива"));
                commands.Add(new SupportedCommand("CRep", "Отчет о состоянии расчетов"));
                commands.Add(new SupportedCommand("CancelFD", "Отменить ЧЕК в ККТ"));

                LogInfo("GetQueryInfo Ok");
                return new QueryInfoResult(commands);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw new DeviceException(ex.Message);
            }
        }

        DirectIoResult ICashRegister.DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo("DirectIo Command: " + task.CommandCode);

            Dictionary<string, string> answer = new Dictionary<string, string>();
            var result = new DirectIoResult();
            try
            {
                // Prints the full copy of the latest fiscal document, numbered by Fdn from the FN
                // status.
                if (task.CommandCode == "PrintLastFdCommand")
                {
                    GetFNStResult fnsInfo = _spark.GetFNSt();
                    _spark.GetFDocFull(fnsInfo.Fdn);

                    LogInfo("DirectIo PrintLastFdCommand Ok");

                    XElement document = new XElement("doc", new XElement("center", $"Фискальный документ {fnsInfo.Fdn} напечатан"));
                    result.Document = document;
                    result.ResultData = answer;
                    return result;
                }

                if (task.CommandCode == "GetTimeCommand")
                {
                    GetDtResult dtResult = _spark.GetDt();

                    LogInfo("DirectIo GetTimeCommand Ok");

                    // Both the Latin T and the Cyrillic Т are replaced with a space, so either
                    // separator in the device time string is shown the same way.
                    XElement document = new XElement("doc",
                        new XElement("center", "ДАТА: ", dtResult.Dt.Replace("T", " ").Replace("Т", " ")));

                    answer = new Dictionary<string, string>(){
                        { "Дата/Время ККТ", "Дата/Время ККТ " +
                            dtResult.Dt.Replace("T", " ").Replace("Т", " ") }
                    };

                    result.Document = document;
                    result.ResultData = answer;
                    return result;
                }
                if (task.CommandCode == "CancelFD")
                {
                    // Cancels the open document and shows the device return code.
                    CancelFDResult cancelResult = _spark.CancelFD();

                    LogInfo("DirectIo CancelFD Ok");

                    return new DirectIoResult
                    {
                        ResultData = new Dictionary<string, string> { { "Message", "CancelFD" } },
                        Document = new XElement("doc", new XElement("center", $"Чек отменен. Код ответа ККТ: {cancelResult.Rc}"))
                    };
                }
                if (task.CommandCode == "CRep")
                {
                    // CRep is called with true and the returned document number is shown.
                    var cRepResult = _spark.CRep(true);

                    LogInfo("DirectIo CRep Ok");

                    return new DirectIoResult
                    {
                        ResultData = new Dictionary<string, string> { { "Message", "CRep" } },
                        Document = new XElement("doc", new XElement("center", $"Отчет о состоянии расчетов напечатан. ФД N: {cRepResult.Fd}"))
                    };
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw new DeviceException(ex.Message);
            }

            // An unknown command code returns an empty result rather than an error.
            return result;
        }


        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            // Bill tasks only log and return current data; GetCashRegisterDriverParameters also
            // reports IsBillTaskSupported as false.
            LogInfo($"Bill: {billTask}");

            return GetCashRegisterData();
        }

        /// <summary>
        /// For FZ-54. Implementation of correction cheque
        /// Correction cheque (Versions '1.1' and '1.2')
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        CashRegisterResult IFfdCashRegister.DoFfd11Correction(Ffd11CorrectionTask task, IUser cashier, IViewManager viewManager)
        {
            // The correction follows the cheque flow with the same taxation rules, opening with
            // SCorB and ending with ECorB. It prints no header or trailer text and has no print
            // retry loop, and the fiscal sign is put on the result.
            return Utils.WatchTimer(() =>
            {
                LogInfo($"Correction FFD 1.1/1.2: {task}");
                try
                {
                    // Подготавливаем драйвер ККТ
                    // Не закрыт операционный день
                    if (_spark.GetDocStat().DStat == 0)
                    {
                        _spark.CancelFD();
                    }

                    if (useFullCashierName)
                    {
                        string fullCashierName = GetFullCashierNameExtension.GetFullCashierName(cashier);
                        _spark.SetCashier(fullCashierName, cashier.TaxpayerId);
                        LogInfo("DoFfd11Correction: Full Cashier: " + fullCashierName);
                    }
                    else
                    {
                        _spark.SetCashier(cashier.Name, cashier.TaxpayerId);
                        LogInfo("DoFfd11Correction: Short Cashier: " + cashier.Name);
                    }

                    uint p1054_Type = 1;

                    if (task.DocumentType.HasValue)
                    {
                        p1054_Type = GetP1054(task.DocumentType, task.IsRefund, task.IsBuy);
                        LogInfo($"DoFfd11Correction: DocumentType in ChequeTask is set to {task.DocumentType}, use it for p1054");
                    }
                    else
                    {
                        p1054_Type = GetP1054(null, task.IsRefund, task.IsBuy);
                        LogInfo("DoFfd11Correction: DocumentType in ChequeTask is not set, use IsRefund and IsBuy for p1054");
                    }

                    // Подготавливаем запрос на регистрацию чека в ККТ, чек укомплектован в операционном дне.
                    uint p1055_TaxationType = 0;
                    var availableTaxationSystems = new List<uint>();
                    var taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 0);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(0);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 1);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(1);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 2);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(2);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 3);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(3);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 4);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(4);
                    }

                    taxationSystemBit = Utils.GetBit(currentRegisterData.P1062, 5);
                    if (taxationSystemBit)
                    {
                        availableTaxationSystems.Add(5);
                    }
                    // Определяем и проверяем СНО
                    if (task.TaxationSystem != null)
                    {
                        // Same rule as in DoCheque: a task taxation system must be registered,
                        // otherwise at most one registered system is allowed, and an empty list
                        // gives 0.
                        p1055_TaxationType = (uint)task.TaxationSystem;
                        if (!availableTaxationSystems.Contains(p1055_TaxationType))
                        {
                            LogInfo($"DoFfd11Correction: СНО {p1055_TaxationType} не зарегистрирована в ККТ, проверьте регистрацию ККТ и настройки");
                            throw new DeviceException("Выбранная СНО не зарегистрирована в ККТ, проверьте регистрацию ККТ и настройки");
                        }
                        else
                        {
                            LogInfo($"DoFfd11Correction: используем СНО из настроек: {p1055_TaxationType}");
                        }
                    }
                    else
                    {
                        if (availableTaxationSystems.Count > 1 || availableTaxationSystems is null)
                        {
                            LogInfo("DoFfd11Correction: некорректная настройка СНО, проверьте настройки");
                            throw new DeviceException("Не настроена СНО, проверьте настройки.");
                        }
                        p1055_TaxationType = availableTaxationSystems.FirstOrDefault();
                        LogInfo($"DoFfd11Correction: СНО в настройках не задана, используем СНО из ККТ: {p1055_TaxationType}");
                    }

                    var correctionFFD11 = task.CorrectionReason;  // На основании какого ФД
                    // The correction reason enum is sent as its numeric value.
                    var correctionFFD11Data = (uint)correctionFFD11;

                    var documentDate = task.DocumentDate;   // Дата документа основания для корректиуремого Task`я
                    // DocumentDate must parse with DateTime.Parse or the correction fails; only
                    // the date part is sent, as yyyy-MM-dd.
                    DateTime doctime = DateTime.Parse(documentDate);

                    // Only a SelfChanging correction sends the document number in the P1174 tag,
                    // and other reasons send null there. When the registration data lacks an
                    // address or place, the values come from the CorrectionAddress and
                    // CorrectionPlace settings.
                    if (task.CorrectionReason == CorrectionReason.SelfChanging)
                    {
                        SCorBCommand command = new SCorBCommand(p1054_Type, p1055_TaxationType, correctionFFD11Data, new P1174Tag(task.DocumentNumber, doctime.ToString("yyyy-MM-dd")), 1);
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
                        SCorBCommand command = new SCorBCommand(p1054_Type, p1055_TaxationType, correctionFFD11Data, new P1174Tag(null, doctime.ToString("yyyy-MM-dd")), 1);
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

                    LogInfo($"Correction FFD 1.1/1.2: {task}, Add items:");
                    foreach (ChequeSale sale in task.Sales)
                    {
                        LogInfo("Correction FFD 1.1/1.2: Item: " + sale.Name);
                        GetMarkingDataExtension.MKData markingData = new GetMarkingDataExtension.MKData();

                        // Price and quantity are reconciled with Sum exactly as in DoCheque.
                        decimal salePrice = decimal.Round(sale.Price ?? 0, 2, MidpointRounding.AwayFromZero);
                        decimal Quantity = decimal.Round(sale.Amount ?? 0, 3, MidpointRounding.AwayFromZero);
                        decimal saleTotal = Math.Round(salePrice * Quantity, 2, MidpointRounding.AwayFromZero);

                        if (saleTotal != sale.Sum)
                        {
                            LogInfo($"DoFfd11Correction AddItem Calculate Real Price");
                            decimal salePriceNote = decimal.Round((sale.Sum ?? 0) / (sale.Amount ?? 0), 2, MidpointRounding.AwayFromZero);
                            decimal saleTotalNote = Math.Round(salePriceNote * Quantity, 2, MidpointRounding.AwayFromZero);
                            if (saleTotalNote == sale.Sum)
                            {
                                salePrice = salePriceNote;
                            }
                            else
                            {
                                Quantity = 1;
                                salePrice = decimal.Round(sale.Sum ?? 0, 2, MidpointRounding.AwayFromZero);
                            }
                            LogInfo($"DoFfd11Correction AddItem Calculated Price:{salePriceNote}, Quantity:{Quantity}");
                        }
                        uint price = ToPennies(salePrice);
                        uint totalPrice = ToPennies(sale.Sum.Value);
                        LogInfo($"Sale [{sale.Name}]: p1079 = {price}, p1043 = {totalPrice}, "
                        + "GtinCode = " + sale.GtinCode + ", CommodityCode = " + sale.CommodityCode);
                        uint p1199 = (uint)GetVatId(sale);

                        uint? p1214 = ChequeTransferTypeExtension.MapTransferTypeToRegister(sale.TransferType);
                        if (p1214 == null)
                        {
                            throw new DeviceException($"Неизвестный признак способа расчета: [{sale.TransferType}]");
                        }
                        uint? p1212 = MappingExtension.MapItemCategoryToRegister(sale.ItemCategory);

                        if (p1212 == null)
                        {
                            throw new DeviceException("Неизвестный признак предмета расчета: [" + sale.ItemCategory + "]");
                        }
                        #region 2108 = Мера количества предмета расчета
                        IProduct product = PluginContext.Operations.TryGetProductById(sale.ProductId);
                        int p2108 = 0;

                        // The measure code here comes only from the product unit name: "л" maps to
                        // 41, "кг" to 11, and everything else to 0. The FFD 1.2 unit is not used.
                        if (product != null)
                        {
                            string Unit = product.MeasuringUnit.Name;
                            switch (Unit)
                            {
                                // л Литры
                                case "л":
                                    p2108 = 41;
                                    break;

                                // шт 
                                case "шт":
                                    p2108 = 0;
                                    break;

                                // кг
                                case "кг":
                                    p2108 = 11;
                                    break;
                                default:
                                    p2108 = 0;
                                    break;
                            }
                        }
                        #endregion 2108 = Мера количества предмета расчета
                        uint p2102 = 0;
                        // Unlike DoCheque, the quantity text has dots replaced with commas.
                        string p1023_String = sale.Amount.ToString().Replace('.', ','); // Количество от 0.001 до 99999.999

                        // Marking is handled only for a catalogue product with a non-empty marking
                        // code, and sale.Ffd12 is read null-safely here. p2000 starts from the raw
                        // code and is replaced when the parsed data has tag2000.
                        if (product != null && !string.IsNullOrEmpty(sale.Ffd12?.MarkingCode))
                        {
                            string p2000 = Utils.Create2000TagValue(sale.Ffd12.MarkingCode);
                            uint setMeasure = 1;
                            markingData = GetMarkingDataExtension.GetMarkingData(sale.Ffd12.MarkingCode);

                            if (!string.IsNullOrEmpty(markingData.tag2000))
                            {
                                p2000 = Utils.Create2000TagValue(markingData.tag2000);
                            }

                            if (!string.IsNullOrEmpty(markingData.tag2108))
                            {
                                p2108 = int.Parse(markingData.tag2108);
                            }

                            if (!string.IsNullOrEmpty(markingData.tag1023))
                            {
                                p1023_String = markingData.tag1023;
                            }

                            if (p2108 != 0)
                            {
                                setMeasure = 2;
                            }
                            AddItemMarkCommand markCommand = new AddItemMarkCommand(p2000, setMeasure, p2102, p1023_String, p2108)
                            {
                                P2000 = p2000,
                                P2003 = setMeasure,
                                P1023 = p1023_String
                            };
                            // The fraction rules match DoCheque, except that tag1023 does not turn
                            // fractional quantities off.
                            bool isFractional = sale.Ffd12.IsFractionalAmount ?? false;
                            int amountNumerator = 1;
                            int amountDenominator = 1;
                            if (sale.Ffd12.Unit == 0
                                && sale.Ffd12.AmountDenominator is null
                                && sale.Ffd12.AmountNumerator is null)
                            {
                                isFractional = true;
                            }
                            else if (sale.Ffd12.Unit == 0 
                                && sale.Ffd12.AmountDenominator is not null 
                                && sale.Ffd12.AmountNumerator is not null)
                            {
                                amountDenominator = (int)sale.Ffd12.AmountDenominator;
                                amountNumerator = (int)sale.Ffd12.AmountNumerator;
                            }
                            else if (sale.Ffd12.Unit != 0)
                            {
                                    isFractional = false;
                            }

                            if (isFractional && p2108 == 0)
                            {
                                markCommand.SetMeasuredUnit(
                                    measuredUnit_Numerator: amountNumerator.ToString(),
                                    measuredUnit_Denominator: amountDenominator.ToString()
                                );
                                setMeasure = 1;
                            }
                            _spark.AddItemMark(markCommand);

                            GetTestReqKMCommand requestTestKM = new GetTestReqKMCommand(setMeasure.ToString(),
                                p1023_String.ToString())
                            {
                                P1023 = p1023_String.ToString(),
                                P2003 = setMeasure.ToString()
                            };
                            _spark.GetTestReqKM(requestTestKM);

                            SaveItemMarkCommand saveCommand = new SaveItemMarkCommand();
                            _spark.SaveItemMark(saveCommand);

                            // Процесс реализации предмета расчёта;
                            // 1 – приход;
                            // 2 – расход;
                            // 3 – возврат прихода;
                            // 4 – возврат расхода;
                            // 5 – возврат продажи;
                            // 6 – возврат покупки.
                            string tag2007 = "1";
                            // tag2007 is chosen as in DoCheque: 1 or 3 for refunds, and 2 or 4
                            // with a nonzero measure code.
                            if (task.IsRefund)
                                tag2007 = "3";

                            if (p2108 != 0)
                            {
                                tag2007 = "2";
                                if (task.IsRefund)
                                    tag2007 = "4";
                            }

                            AddItemMarkACommand addItemMarkCommand = new AddItemMarkACommand();
                            addItemMarkCommand.SetTag2007(p2000, tag2007);
                            _spark.AddItemMarkA(addItemMarkCommand);
                        }

                        var registerSale = new AddItemCommand(sale.Name, p2108, Quantity, price, totalPrice,
                            p1199)
                        {
                            P1212 = p1212.Value,
                            P1214 = p1214.Value,
                            P2108 = p2108
                        };

                        // Contractor, commodity code and import data are added as in DoCheque.
                        if (sale.Contractor != null)
                        {
                            registerSale.P1226 = sale.Contractor.TaxpayerId;
                            registerSale.P1222 = "5"; // Тег1222 Признак агента по предмету расчета - прочее
                            if (!string.IsNullOrEmpty(sale.Contractor.Name) || !string.IsNullOrEmpty(sale.Contractor.PhoneNumber))
                            {
                                var phoneNumber = string.IsNullOrEmpty(sale.Contractor.PhoneNumber) || sale.Contractor.PhoneNumber.StartsWith("+") ?
                                    sale.Contractor.PhoneNumber : sale.Contractor.PhoneNumber.Insert(0, "+");
                                registerSale.SetContractor(sale.Contractor.Name, phoneNumber);
                            }
                        }
                        // tag1162 КИ для маркированной продукции
                        if (!string.IsNullOrEmpty(sale.CommodityCode))
                        {
                            LogInfo("DoFfd11Correction Parsing CommodityCode from: " + sale.CommodityCode);
                            string markingTypeCode = sale.CommodityCode.Substring(0, 4);
                            Int64 gtinCode = Convert.ToInt64(sale.CommodityCode.Substring(4, 12), 16);
                            string commodityCode = Utils.ConvertHex(sale.CommodityCode.Substring(16));
                            LogInfo(string.Format("DoFfd11Correction Create1162TagValue markingTypeCode:{0}, gtinCode:{1}, commodityCode:{2}"
                            , markingTypeCode, gtinCode, commodityCode));
                            registerSale.P1162 = Utils.Create1162TagValue(markingTypeCode, gtinCode, commodityCode);
                        }

                        // tag1260 блок данных с информацией импортера, страны производства прослеживаемого товара и номера ГТД.
                        if (!string.IsNullOrEmpty(markingData.tag1262))
                        {
                            registerSale.Set1260Data(markingData.tag1262, markingData.tag1263, markingData.tag1264, markingData.tag1265);
                        }

                        _spark.AddItem(registerSale);
                    }

                    if (!string.IsNullOrEmpty(task.OfdPhoneNumber))
                    {
                        AddDRCommand addDRCommand = new AddDRCommand(task.OfdPhoneNumber);
                        addDRCommand.P1008 = task.OfdPhoneNumber;
                        _spark.AddDR(addDRCommand);
                    }
                    if (!string.IsNullOrEmpty(task.OfdEmail))
                    {
                        AddDRCommand addDRCommand = new AddDRCommand(task.OfdEmail);
                        addDRCommand.P1008 = task.OfdEmail;
                        _spark.AddDR(addDRCommand);
                    }

                    // An additional cheque attribute is sent as P1192 in its own AddDR command.
                    if (!string.IsNullOrEmpty(task.AdditionalChequeAttribute))
                    {
                        string p1192 = task.AdditionalChequeAttribute;

                        AddDRCommand addP1192Command = new AddDRCommand();
                        addP1192Command.SetP1192(p1192);

                        _spark.AddDR(addP1192Command);
                    }

                    decimal p1081 = 0;

                    // Итоговая сумма по чеку безналичными
                    if (task.CardPayments.Count > 0)
                    {
                        p1081 = task.CardPayments.Sum(p => p.Sum);
                    }

                    // ECorB takes only the cash and card totals in kopecks plus prepayment, credit
                    // and consideration, with no rounding sum or check options.
                    var cmd = new ECorBCommand(ToPennies(task.CashPayment),
                                                ToPennies(p1081))
                    {
                        P1215 = ToPennies(task.PrepaymentSum),
                        P1216 = ToPennies(task.CreditSum),
                        P1217 = ToPennies(task.ConsiderationSum)
                    };

                    var result = _spark.ECorB(cmd);

                    var stat = _spark.GetFNSt();

                    // Закрытие чека и получение номера документа и фискального признака документа
                    uint documentNumber = result.Fd; // Порядковый номер фискального документа
                    string documentSign = result.Fp.ToString(); // Фискальный признак документа
                    // The time loses its last three characters, so "12:34:56" becomes "12:34".
                    string FDT = result.DateFd.ToString() + "T" + (result.TimeFd.Substring(0, result.TimeFd.Length - 3));
                    string p1041 = stat.P1041;
                    LogInfo($"DoFfd11Correction End Of Cheque (ECorB), FN: {p1041}, FD: {documentNumber}, FPD: {documentSign}, fiscalDT: {FDT}");

                    var chequeTaskResult = GetCashRegisterData();
                    chequeTaskResult.DocumentSign = documentSign;

                    return chequeTaskResult;
                }
                catch (Exception ex)
                {
                    LogException(ex);
                    throw new DeviceException("Ошибка оформления фиск. документа коррекции: " + ex.Message);
                }
            });
        }

        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task, IUser cashier)
        {
            CheckFfd12MarkingResult CheckMarkingResult = new CheckFfd12MarkingResult();
            
            Utils.WatchTimer(() =>
            {
                // The fraction rules mirror DoCheque: Unit 0 with no numerator and denominator is
                // fractional 1/1, Unit 0 with both uses them, and a nonzero Unit is not
                // fractional.
                var setMeasure = task.ChequeSale.Ffd12.IsFractionalAmount ?? false;
                int measuredUnit_Numerator = 1;
                int measuredUnit_Denominator = 1;
                if (task.ChequeSale.Ffd12.Unit == 0
                    && task.ChequeSale.Ffd12.AmountDenominator == null
                    && task.ChequeSale.Ffd12.AmountNumerator == null)
                {
                    setMeasure = true;
                }
                else if (task.ChequeSale.Ffd12.Unit == 0
                    && task.ChequeSale.Ffd12.AmountDenominator != null
                    && task.ChequeSale.Ffd12.AmountNumerator != null)
                {
                    measuredUnit_Denominator = task.ChequeSale.Ffd12.AmountDenominator.Value;
                    measuredUnit_Numerator = task.ChequeSale.Ffd12.AmountNumerator.Value;
                }
                else if (task.ChequeSale.Ffd12.Unit != 0)
                {
                    setMeasure = false;
                }

                string MarkingRealizationType = "1";
                string ProductUnitToUseQuantityTypeNo = "0";
                string Amount = task.ChequeSale.Amount.ToString();
                string Numerator = measuredUnit_Numerator.ToString();
                string Denominator = measuredUnit_Denominator.ToString();
                string Unit = task.ChequeSale.Ffd12.Unit.ToString();
                // The realization type is "1" for Unit 0 and "2" otherwise, and the quantity text
                // is sale.Amount.ToString().
                if (Unit != "0") MarkingRealizationType = "2";

                string P2000 = Utils.Create2000TagValue(task.ChequeSale.Ffd12.MarkingCode);
                TestMarkCommand testMarkCommand = new TestMarkCommand(P2000,
                    MarkingRealizationType,
                    ProductUnitToUseQuantityTypeNo,
                    Amount,
                    Unit)
                {
                    P2000 = P2000,
                    P2003 = MarkingRealizationType,
                    P1023 = Amount,
                };

                // Дробная расчетная единица для штучного товара
                if (setMeasure && Unit == "0")
                {
                    testMarkCommand.SetMeasuredUnit(Numerator, Denominator);
                }

                TestMarkResult testMarkResult = _spark.TestMark(testMarkCommand);

                CheckMarkingResult.OnlineValidationErrorDescription = testMarkResult.Error;
                // The device answers in hexadecimal strings, so "0F" becomes 15; Convert.ToInt32
                // turns a null string into 0.
                CheckMarkingResult.LocalValidateResult = Convert.ToInt32(testMarkResult.p2004, 16);

                // The second check through GetTestReqKM runs only when TestMark returns Rezult
                // "1", and its fields overwrite the online error text.
                if (testMarkResult.Rezult == "1")
                {
                    GetTestReqKMCommand requestTestKM = new GetTestReqKMCommand(MarkingRealizationType, Amount)
                    {
                        P1023 = Amount,
                        P2003 = MarkingRealizationType
                    };

                    if (setMeasure && Unit != "0")
                    {
                        requestTestKM.SetMeasuredUnit(Numerator, Denominator);
                    }
                    GetTestReqKMResult testReqKMResult = _spark.GetTestReqKM(requestTestKM);

                    CheckMarkingResult.OnlineValidationErrorDescription = testReqKMResult.Error;
                    CheckMarkingResult.ItemProcessCode = Convert.ToInt32(testReqKMResult.p2005, 16);
                    CheckMarkingResult.MarkingCodeType = Convert.ToInt32(testReqKMResult.p2100, 16);
                    CheckMarkingResult.MarkingParseResult = Convert.ToInt32(testReqKMResult.p2105, 16);
                    CheckMarkingResult.OnlineValidateResult = Convert.ToInt32(testReqKMResult.p2106, 16);
                    CheckMarkingResult.ItemStatusCode = Convert.ToInt32(testReqKMResult.p2109, 16);
                }
                // IsOnlineValidationError is set to false at the end of every run that gets this
                // far.
                CheckMarkingResult.IsOnlineValidationError = false;
            });

            return CheckMarkingResult;
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            // The customer display calls only log, so the device does nothing for them.
            LogInfo();
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            LogInfo();
        }

        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            LogInfo();

            // Font widths come straight from settings; a missing value throws
            // InvalidOperationException from Nullable.Value.
            int Font0Width = (int)sparkSettings.SparkFont0Width.Value!.Value;
            int Font1Width = (int)sparkSettings.SparkFont1Width.Value!.Value;

            int Font2Width = 0;
            // The f2 width follows the same SparkFont2Size setting that chooses the f2 style in
            // PrintTextInternal. Sizes 1 to 8 give 56, 28, 18, 14, 11, 9, 8 and 7 characters, and
            // any other value gives 14, which matches the "044000" fallback style.
            switch ((int)sparkSettings.SparkFont2Size.Value!.Value)
            {
                case 1:
                    Font2Width = 56;
                    break;  // Двойная высота +Двойная ширина
                case 2:
                    Font2Width = 28;
                    break;  // Двойная высота +Двойная ширина
                case 3:
                    Font2Width = 18;
                    break;  // Двойная высота +Двойная ширина
                case 4:
                    Font2Width = 14;
                    break;  // Двойная высота +Двойная ширина
                case 5:
                    Font2Width = 11;
                    break;  // Двойная высота +Двойная ширина
                case 6:
                    Font2Width = 9;
                    break;  // Двойная высота +Двойная ширина
                case 7:
                    Font2Width = 8;
                    break;  // Двойная высота +Двойная ширина
                case 8:
                    Font2Width = 7;
                    break;  // Двойная высота +Двойная ширина
                default:
                    Font2Width = 14;
                    break;  // Двойная высота +Двойная ширина
            }

            // The flags tell the host what this device accepts: no cancellation, no bill tasks, no
            // pay-in after the session is closed, and status queries supported.
            var cashRegisterDriverParameters = new CashRegisterDriverParameters
            {
                CanPrintText = true,
                CanPrintBarcode = true,
                CanPrintQRCode = true,
                CanUseFontSizes = true,
                Font0Width = Font0Width,
                Font1Width = Font1Width,
                Font2Width = Font2Width,
                IsCancellationSupported = false,
                SupportsPayInAfterSessionClose = false,
                ZeroCashOnClose = true,
                IsBillTaskSupported = false,
                IsRegisterStatusSupported = true
            };

            return cashRegisterDriverParameters;

        }


        /// <summary>
        /// For logging.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="printDevice"></param>
        /// <param name="methodName"></param>
        private void LogInfo(string message = null, bool printDevice = true, [CallerMemberName] string methodName = null)
        {
            // The message is "Device: 'name (id)'. Method X – text", or "Method X." when no text
            // is given. With printDevice false the device prefix and the space are left out.
            var stringBuilder = new StringBuilder();

            if (printDevice)
            {
                stringBuilder.Append($"Device: '{DeviceName} ({DeviceId})'.");
            }

            if (!string.IsNullOrEmpty(methodName) && !string.IsNullOrEmpty(message))
            {
                if (printDevice)
                {
                    stringBuilder.Append(" ");
                }
                stringBuilder.Append("Method " + methodName + " – ");
            }

            if (!string.IsNullOrEmpty(methodName) && string.IsNullOrEmpty(message))
            {
                if (printDevice)
                {
                    stringBuilder.Append(" ");
                }
                stringBuilder.Append("Method " + methodName + ".");
            }

            if (!string.IsNullOrEmpty(message))
            {
                stringBuilder.Append(message);
            }

            PluginContext.Log.Info(stringBuilder.ToString());
        }

        private void LogException(Exception ex, [CallerMemberName] string methodName = null)
        {
            // The calling member's name comes from CallerMemberName, so errors are logged as
            // "DoCheque fault" and the like.
            PluginContext.Log.Error(string.Format("{0} fault", methodName), ex);
        }

        private uint ToPennies(decimal value)
        {
            // Multiplies by 100 and casts, so fractional kopecks are cut off toward zero: 12.345
            // becomes 1234. A negative value or one of 42949672.96 or more throws
            // OverflowException.
            return (uint)(value * 100);
        }

        private decimal? FromPennies(decimal? value)
        {
            int KopCount = 100;
            // Divides by 100 with a lifted operator, so null stays null and 150000 becomes 1500.
            return value / KopCount;
        }

        /// <summary>
        /// Serialized with JsonConvert in DoCheque and stored on the order as "FiscalData". The
        /// property names become the JSON keys, and all values are strings.
        /// </summary>
        public class FiscalData
        {
            public string FN { get; set; }

            public string FD { get; set; }

            public string FPD { get; set; }

            public string FiscalDateTime { get; set; }

            public FiscalData() { }
        }

        #endregion ICashRegister
    }



}
