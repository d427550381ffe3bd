/*
 * Drives a fiscal device through an IProvider. Each public method builds one SparkCommands
 * command, and the private Request method serializes it to XML, sends it with the device Id and
 * deserializes the reply into the result type named by its generic argument. Request retries up to
 * five times with doubling delays and re-runs Initialize once a SparkLibException has been seen.
 * Replies that are bare provider tokens such as ERR_CONNECTION become specific exceptions before
 * any parsing. Parsed replies update the Last* properties, and the three ignore flags from the
 * constructor decide which nonzero Kktrc and Rc values still count as success.
 */
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Spark130.FFD12.Plugin.Enums;
using Resto.Front.Api.Spark130.FFD12.Plugin.Exceptions.SparkService;
using Resto.Front.Api.Spark130.FFD12.Plugin.Extensions;
using Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    /// <summary>
    /// Holds no per-document state of its own; apart from the Last* codes, every call is
    /// independent. Any sequencing between document commands such as OCh, AddItem and ECh is left
    /// to the device and to callers.
    /// </summary>
    public class SparkService : ISparkService
    {
        /// <summary>
        /// Receives every Initialize and Request call, always keyed by Id, so one provider can
        /// serve several devices told apart by their identifiers.
        /// </summary>
        private readonly IProvider _provider;
        /// <summary>
        /// Starting capacity for each response buffer, and the value passed by ref to the provider.
        /// A fresh copy is taken per call, so anything the provider writes back into the ref
        /// argument never carries over to the next call.
        /// </summary>
        private readonly int _responseLength;

        /// <summary>
        /// Set only in the constructor. When true, Request also accepts 506 in Kktrc and Rc, as its
        /// log text labels it.
        /// </summary>
        private bool _npeIgnore;
        /// <summary>
        /// When true, Request also accepts 500 in Kktrc and Rc.
        /// </summary>
        private bool _paperIgnore;
        /// <summary>
        /// When true, Request also accepts 501 in Kktrc and Rc.
        /// </summary>
        private bool _coverOpenIgnore;


        public SparkService(
            int id,
            int port,
            int responseLength,
            IProvider provider,
            bool npeIgnore,
            bool paperIgnore,
            bool coverOpenIgnore
            )
        {
            Id = id;
            Port = port;
            _responseLength = responseLength;
            _provider = provider;

            _npeIgnore = npeIgnore;
            _paperIgnore = paperIgnore;
            _coverOpenIgnore = coverOpenIgnore;
        }

        /// <summary>
        /// Идентификатор устройства
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// Порт устройства
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Последний Rc результат
        /// </summary>
        public int LastRc { get; private set; }


        /// <summary>
        /// Последний Kktrc результат
        /// </summary>
        public int LastKktrc { get; private set; }

        /// <summary>
        /// Последний Fnrc результат
        /// </summary>
        public int LastFnrc { get; private set; }

        /// <summary>
        /// Initialize
        /// </summary>
        public void Initialize()
        {
            // Runs both when a caller starts the driver and from inside Request before retries, so
            // this line can appear several times for one failing command.
            PluginContext.Log.Info("SparkService: driver initialization.");

            // Kept as a separate local because the provider takes it by ref and may change it,
            // which leaves _responseLength untouched.
            var responseCapacity = _responseLength;
            var stringBuilder = new StringBuilder(responseCapacity);

            // The provider writes any reply text into stringBuilder; a return of 0 means the call
            // itself succeeded.
            var result = _provider.Initialize(Id, Port, stringBuilder, ref responseCapacity);

            // A nonzero return is reported with the raw reply in the log, while the thrown
            // DeviceException carries only the numeric result and a fixed message.
            if (result != 0)
            {
                var message = "Provider Initialize exception: " + stringBuilder;
                PluginContext.Log.Error(message);
                throw new DeviceException(result, "Ошибка инициализации драйвера, возможно, служба SparkService не запущена");
            }

            // Even when the provider returns 0, the reply text may be a bare ERR_ token, and that
            // is turned into its own exception here.
            CheckAndThrowProviderException(stringBuilder);
        }

        /// <summary>
        /// Чтение текущих даты и времени
        /// </summary>
        public SparkCommands.GetDtResult GetDt()
        {
            var command = new SparkCommands.GetDtCommand();
            return Request<SparkCommands.GetDtCommand, SparkCommands.GetDtResult>(command);
        }

        /// <summary>
        /// Установка текущей даты и времени
        /// </summary>
        public SparkCommands.SetDtResult SetDt(string dateTime)
        {
            var command = new SparkCommands.SetDtCommand(dateTime);
            return Request<SparkCommands.SetDtCommand, SparkCommands.SetDtResult>(command);
        }

        /// <summary>
        /// Чтение статуса смены
        /// </summary>
        public SparkCommands.GetShStatResult GetShStat(uint mod, uint print)
        {
            // Both values are passed to the device unchanged; no range check is made here.
            var command = new SparkCommands.GetShStatCommand
            {
                Mod = mod,
                Print = print
            };

            return Request<SparkCommands.GetShStatCommand, SparkCommands.GetShStatResult>(command);
        }

        public SparkCommands.GetFNStatResult GetFNStat(uint mod)
        {
            var command = new SparkCommands.GetFNStatCommand
            {
                Mod = mod
            };

            return Request<SparkCommands.GetFNStatCommand, SparkCommands.GetFNStatResult>(command);
        }

        /// <summary>
        /// Чтение типа текущего документа открытой смены
        /// </summary>
        public SparkCommands.GetFDocTypeResult GetDocType(uint fd)
        {
            // The document number is passed as given to select which document's type is read.
            var command = new GetFDocTypeCommand { Fd = fd };
            return Request<SparkCommands.GetFDocTypeCommand, SparkCommands.GetFDocTypeResult>(command);
        }

        /// <summary>
        /// Чтение статуса текущего документа
        /// </summary>
        public SparkCommands.GetDocStatResult GetDocStat()
        {
            var command = new SparkCommands.GetDocStatCommand();
            return Request<SparkCommands.GetDocStatCommand, SparkCommands.GetDocStatResult>(command);
        }


        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Команда чтения параметров регистрации
        /// </summary>
        public SparkCommands.RParamRegResult RParamReg()
        {
            // The five RParam methods send the same command type and differ only in Sec and in the
            // result type. The result type's Preformat and deserialization decide which fields are
            // read from the reply.
            var command = new SparkCommands.RParamCommand { Sec = SectionType.Reg };
            return Request<SparkCommands.RParamCommand, SparkCommands.RParamRegResult>(command);
        }

        /// <summary>
        /// Команда чтения параметров для документа
        /// </summary>
        public SparkCommands.RParamCheckResult RParamCheck()
        {
            var command = new SparkCommands.RParamCommand { Sec = SectionType.Check };
            return Request<SparkCommands.RParamCommand, SparkCommands.RParamCheckResult>(command);
        }

        /// <summary>
        /// Команда чтения параметров для печати
        /// </summary>
        public SparkCommands.RParamPrintResult RParamPrint()
        {
            var command = new SparkCommands.RParamCommand { Sec = SectionType.Print };
            return Request<SparkCommands.RParamCommand, SparkCommands.RParamPrintResult>(command);
        }

        /// <summary>
        /// Команда чтения параметров кассира
        /// </summary>
        public SparkCommands.RParamCashierResult RParamCashier()
        {
            var command = new SparkCommands.RParamCommand { Sec = SectionType.Cashier };
            return Request<SparkCommands.RParamCommand, SparkCommands.RParamCashierResult>(command);
        }

        /// <summary>
        /// Команда чтения параметров “Налоги”
        /// </summary>
        public SparkCommands.RParamTaxesResult RParamTaxes()
        {
            var command = new SparkCommands.RParamCommand { Sec = SectionType.Taxes };
            return Request<SparkCommands.RParamCommand, SparkCommands.RParamTaxesResult>(command);
        }

        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Команда вскрытия денежного ящика
        /// </summary>
        public SparkCommands.OpenCdrwResult OpenCdrw()
        {
            var command = new SparkCommands.OpenCdrwCommand();
            return Request<SparkCommands.OpenCdrwCommand, SparkCommands.OpenCdrwResult>(command);
        }

        /// <summary>
        /// Команда управления денежным ящиком
        /// </summary>
        public SparkCommands.CntrlCdrwResult CntrlCdrw()
        {
            var command = new SparkCommands.CntrlCdrwCommand();
            return Request<SparkCommands.CntrlCdrwCommand, SparkCommands.CntrlCdrwResult>(command);
        }

        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Установка текущего кассира
        /// </summary>
        public SparkCommands.SetCashierResult SetCashier(string name, string taxpayerId = null)
        {
            // A null taxpayerId leaves P1203 null, which is the default when only a name is given.
            var command = new SparkCommands.SetCashierCommand(name) { P1203 = taxpayerId };
            return Request<SparkCommands.SetCashierCommand, SparkCommands.SetCashierResult>(command);
        }

        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Установка параметров округления
        /// </summary>
        public SparkCommands.SetupResult Setup(RoundingType roundingType)
        {
            // The rounding mode goes straight into the command's constructor; nothing else is set.
            var command = new SparkCommands.SetupCommand(roundingType);
            return Request<SparkCommands.SetupCommand, SparkCommands.SetupResult>(command);
        }

        /// <summary>
        /// Открытие фискального дня
        /// </summary>
        public SparkCommands.OpenShiftResult OpenShift(bool printReport)
        {
            // Convert.ToUInt32 maps true to 1 and false to 0, so printReport becomes the device's
            // numeric print flag. The same mapping is used in CloseShift and CRep.
            var command = new SparkCommands.OpenShiftCommand { Print = Convert.ToUInt32(printReport) };
            return Request<SparkCommands.OpenShiftCommand, SparkCommands.OpenShiftResult>(command);
        }

        /// <summary>
        /// Закрытие фискального дня
        /// </summary>
        public SparkCommands.CloseShiftResult CloseShift(bool printReport)
        {
            var command = new SparkCommands.CloseShiftCommand { Print = Convert.ToUInt32(printReport) };
            return Request<SparkCommands.CloseShiftCommand, SparkCommands.CloseShiftResult>(command);
        }

        public SparkCommands.SChResult SCh(SparkCommands.SChCommand command)
        {
            // The caller builds and fills the command. It is forwarded without any check, as are
            // the other command-taking methods apart from SCorB.
            return Request<SparkCommands.SChCommand, SparkCommands.SChResult>(command);
        }

        /// <summary>
        /// Открытие кассового чека продажи
        /// </summary>
        public SparkCommands.OChResult OCh()
        {
            var command = new SparkCommands.OChCommand();
            return Request<SparkCommands.OChCommand, SparkCommands.OChResult>(command);
        }

        public SparkCommands.EChResult ECh(SparkCommands.EChCommand command)
        {
            return Request<SparkCommands.EChCommand, SparkCommands.EChResult>(command);
        }

        /// <summary>
        /// Открытие кассового чека коррекции
        /// </summary>
        public SparkCommands.CChResult CCh()
        {
            var command = new SparkCommands.CChCommand();
            return Request<SparkCommands.CChCommand, SparkCommands.CChResult>(command);
        }

        public SparkCommands.FChResult FCh()
        {
            var command = new SparkCommands.FChCommand();
            return Request<SparkCommands.FChCommand, SparkCommands.FChResult>(command);
        }

        /// <summary>
        /// Добавление строки текста в документ
        /// </summary>
        public SparkCommands.AddTXTResult AddTXT(string str, string style = "000000")
        {
            // The style string goes into Fn as given. With no argument it is "000000".
            var command = new SparkCommands.AddTXTCommand { Fn = style, Str = str };
            return Request<SparkCommands.AddTXTCommand, SparkCommands.AddTXTResult>(command);
        }

        /// <summary>
        /// Добавление товарной позиции на документ
        /// </summary>
        public SparkCommands.AddItemResult AddItem(SparkCommands.AddItemCommand command)
        {
            // Like the other command-taking methods, this one passes the caller's object straight
            // to Request, which serializes it as it stands at call time.
            return Request<SparkCommands.AddItemCommand, SparkCommands.AddItemResult>(command);
        }

        public SparkCommands.AddDRResult AddDR(SparkCommands.AddDRCommand command)
        {
            return Request<SparkCommands.AddDRCommand, SparkCommands.AddDRResult>(command);
        }

        /// <summary>
        /// Прерывание формирование документа текущей сессии
        /// </summary>
        public SparkCommands.CancelFDResult CancelFD()
        {
            var command = new SparkCommands.CancelFDCommand();
            return Request<SparkCommands.CancelFDCommand, SparkCommands.CancelFDResult>(command);
        }

        /// <summary>
        /// Отрезка бумаги
        /// </summary>
        public SparkCommands.CutResult Cut()
        {
            var command = new SparkCommands.CutCommand();
            return Request<SparkCommands.CutCommand, SparkCommands.CutResult>(command);
        }

        /// <summary>
        /// Чтение текущего размера описания документа
        /// </summary>
        public SparkCommands.GetFDSizeResult GetFDSize()
        {
            var command = new SparkCommands.GetFDSizeCommand();
            return Request<SparkCommands.GetFDSizeCommand, SparkCommands.GetFDSizeResult>(command);
        }

        /// <summary>
        /// Увеличение suma нa суммы введенных TL и печать строки “ПРОМЕЖУТОЧНЫЙ ИТОГ”
        /// </summary>
        public SparkCommands.TotalResult Total()
        {
            var command = new SparkCommands.TotalCommand();
            return Request<SparkCommands.TotalCommand, SparkCommands.TotalResult>(command);
        }

        /// <summary>
        /// Печать Х-отчета по текущему состоянию регистров КЛЭФ
        /// </summary>
        public SparkCommands.CRepResult CRep(bool printReport)
        {
            var command = new SparkCommands.CRepCommand { Print = Convert.ToUInt32(printReport) };
            return Request<SparkCommands.CRepCommand, SparkCommands.CRepResult>(command);
        }

        /// <summary>
        /// Начать нефискальный документ
        /// </summary>
        public SparkCommands.SNonFDResult SNonFD(uint printProps = 0)
        {
            // Only 0 and 1 are accepted. For example, printProps = 2 throws ArgumentException
            // before anything is sent to the device.
            if (printProps != 0 && printProps != 1)
            {
                throw new ArgumentException("A value must be 0 or 1.", nameof(printProps));
            }

            var command = new SparkCommands.SNonFDCommand(printProps);
            return Request<SparkCommands.SNonFDCommand, SparkCommands.SNonFDResult>(command);
        }

        /// <summary>
        /// Завершить нефискальный документ
        /// </summary> 
        public SparkCommands.ENonFDResult ENonFD()
        {
            var command = new SparkCommands.ENonFDCommand();
            return Request<SparkCommands.ENonFDCommand, SparkCommands.ENonFDResult>(command);
        }

        /// <summary>
        /// Открыть нефискальный документ коррекции расчетов
        /// </summary>
        public SparkCommands.SCorBResult SCorB(SparkCommands.SCorBCommand command)
        {
            // This is the only command-taking method that rejects null before serialization. The
            // others pass a null command on to Request.
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            return Request<SparkCommands.SCorBCommand, SparkCommands.SCorBResult>(command);
        }

        /// <summary>
        /// Закрыть нефискальный документ коррекции расчетов
        /// </summary>
        public SparkCommands.ECorBResult ECorB(SparkCommands.ECorBCommand command)
        {
            return Request<SparkCommands.ECorBCommand, SparkCommands.ECorBResult>(command);
        }

        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Чтение состояния принтера
        /// </summary>
        public SparkCommands.GetPrnStResult GetPrnSt()
        {
            var command = new SparkCommands.GetPrnStCommand();
            return Request<SparkCommands.GetPrnStCommand, SparkCommands.GetPrnStResult>(command);
        }
        
        /// <summary>
        /// Печать строки
        /// </summary>
        public SparkCommands.PrintResult Print()
        {
            var command = new SparkCommands.PrintCommand();
            return Request<SparkCommands.PrintCommand, SparkCommands.PrintResult>(command);
        }

        /// <summary>
        /// Чтение текущих параметров ОФД
        /// </summary>
        public SparkCommands.GetOFDStResult GetOFDSt()
        {
            var command = new SparkCommands.GetOFDStCommand();
            return Request<SparkCommands.GetOFDStCommand, SparkCommands.GetOFDStResult>(command);
        }

        /// <summary>
        /// Добавление штрихкода EAN13 в документ
        /// </summary>
        public SparkCommands.AddBCResult AddEAN13(string value, uint codeHeight)
        {
            // Line width is fixed at 1. Any "&amp;" in value becomes "&", for example "a&amp;b"
            // becomes "a&b", and the exact text ALIGN = "0" is removed wherever it appears. A null
            // value throws NullReferenceException here, before any request.
            var command = new SparkCommands.AddBCCommand(SparkCommands.CodeType.EAN13, 1, codeHeight, value.Replace("&amp;", "&").Replace("ALIGN = \"0\"", ""));
            return Request<SparkCommands.AddBCCommand, SparkCommands.AddBCResult>(command);
        }

        /// <summary>
        /// Добавление QR-кода штриха в документ
        /// </summary>
        public SparkCommands.AddBCResult AddQR(string value, uint codeHeight, uint lineWidth, uint align, string text)
        {
            // Unlike AddEAN13, only the "&amp;" replacement is applied, and the caller chooses
            // line width, height and alignment.
            var command = new SparkCommands.AddBCCommand(SparkCommands.CodeType.QR, lineWidth, codeHeight, value.Replace("&amp;", "&"));
            command.Align = align;
            // Text is assigned only when non-empty, so a null or "" argument leaves the command's
            // own default in place.
            if (!string.IsNullOrEmpty(text))
            {
                command.Text = text;
            }

            return Request<SparkCommands.AddBCCommand, SparkCommands.AddBCResult>(command);
        }

        /// <summary>
        /// Чтение состояния ФН
        /// </summary>
        public SparkCommands.GetFNStResult GetFNSt()
        {
            var command = new SparkCommands.GetFNStCommand();
            return Request<SparkCommands.GetFNStCommand, SparkCommands.GetFNStResult>(command);
        }

        /// <summary>
        /// Получить параметры документа из ФН
        /// </summary>
        public SparkCommands.GetFDocFullResult GetFDocFull(uint fd)
        {
            // The document number is passed to the command's constructor; the full parameter set
            // comes back in the result type.
            var command = new SparkCommands.GetFDocFullCommand(fd);
            return Request<SparkCommands.GetFDocFullCommand, SparkCommands.GetFDocFullResult>(command);
        }

        public SparkCommands.GetTestReqKMResult GetTestReqKM(SparkCommands.GetTestReqKMCommand command)
        {
            return Request<SparkCommands.GetTestReqKMCommand, SparkCommands.GetTestReqKMResult>(command);
        }

        /// <summary>
        /// Проверка КМ работает локально без предопределения ФН, КМ или параметра “ПРодавец”
        /// </summary>
        public SparkCommands.TestMarkResult TestMark(SparkCommands.TestMarkCommand command)
        {
            return Request<SparkCommands.TestMarkCommand, SparkCommands.TestMarkResult>(command);
        }

        public SparkCommands.WrTestMarkResult WrTestMark(SparkCommands.WrTestMarkCommand command)
        {
            return Request<SparkCommands.WrTestMarkCommand, SparkCommands.WrTestMarkResult>(command);
        }

        /// <summary>
        /// Проверка КМ в ОФД
        /// </summary>
        public SparkCommands.TestMarkFNResult TestMarkFN(string p2000)
        {
            // The code value is passed to the constructor unchanged; no ampersand handling is
            // done, unlike the barcode methods.
            var command = new SparkCommands.TestMarkFNCommand(p2000);
            return Request<SparkCommands.TestMarkFNCommand, SparkCommands.TestMarkFNResult>(command);
        }

        /// <summary>
        /// Регистрация продажи по КМ
        /// </summary>
        public SparkCommands.AddItemMarkResult AddItemMark(SparkCommands.AddItemMarkCommand command)
        {
            return Request<SparkCommands.AddItemMarkCommand, SparkCommands.AddItemMarkResult>(command);
        }

        /// <summary>
        /// Команда регистрации значимых КМ в ОФД
        /// </summary>
        public SparkCommands.SaveItemMarkResult SaveItemMark(SparkCommands.SaveItemMarkCommand command)
        {
            return Request<SparkCommands.SaveItemMarkCommand, SparkCommands.SaveItemMarkResult>(command);
        }

        /// <summary>
        /// Регистрация акциза по КМ
        /// </summary>
        public SparkCommands.AddItemMarkAResult AddItemMarkA(SparkCommands.AddItemMarkACommand command)
        {
            return Request<SparkCommands.AddItemMarkACommand, SparkCommands.AddItemMarkAResult>(command);
        }

        /// <summary>
        /// Чтение версии Драйвера ККТ
        /// </summary>
        public SparkCommands.GetVerKKTResult GetVerKKT()
        {
            var command = new SparkCommands.GetVerKKTCommand();
            return Request<SparkCommands.GetVerKKTCommand, SparkCommands.GetVerKKTResult>(command);
        }

        /// <summary>
        /// Returns only on success, through the break. Every failure path ends in a throw, either
        /// right away or after the fifth attempt, so the returned object is always a parsed reply
        /// and never the default value.
        /// </summary>
        private TResult Request<TCommand, TResult>(TCommand command)
            where TResult : CommandResultBase, new()
        {
            // Delay in milliseconds before the first retry; each later wait doubles it.
            const int retryBaseDelay = 300;
            // Total attempts, counting the first one.
            const int retryTimeCount = 5;
            int currentTimeCount = 0;

            // Once set, this stays true for the rest of the call. After the first driver-level
            // failure, every later attempt calls Initialize before sending.
            bool needInitialize = false;
            // Records that Initialize has run, so needInitialize is set only by a failure that
            // happens before any re-initialization.
            bool initialized = false;

            TResult responseObj;
            responseObj = default(TResult);
            while (currentTimeCount < retryTimeCount)
            {
                try
                {
                    // If Initialize throws here, that exception goes to the same catch as a failed
                    // request and counts as an attempt.
                    if (needInitialize)
                    {
                        Initialize();
                        initialized = true;
                    }

                    // The command is serialized again on each attempt, so each retry sends the
                    // command's current field values.
                    string commandXml = Utils.SerializeXml<TCommand>(command);
                    int responseCapacity = _responseLength;
                    StringBuilder responseString = new StringBuilder(responseCapacity);
                    // Logging failures of this type are caught and recorded separately, so they
                    // never abort or retry the device call. The same guard wraps the response log
                    // and the retry warnings.
                    try
                    {
                        PluginContext.Log.Info($"{nameof(SparkService)}: –> " + commandXml);
                    }
                    catch (InvalidOperationException ex)
                    {
                        LogException(ex);
                    }

                    // Turns every "&amp;" in the serialized XML back into a bare "&". The text
                    // sent can therefore differ from the XML logged just above.
                    var request = commandXml.Replace("&amp;", "&");
                    // The 0 argument and the ref capacity are passed as is. responseCapacity is
                    // not read again after the call.
                    var result = _provider.Request(Id, request, 0, responseString, ref responseCapacity);

                    try
                    {
                        PluginContext.Log.Info($"{nameof(SparkService)}: <– [{result}] – {responseString}");
                    }
                    catch (InvalidOperationException ex)
                    {
                        LogException(ex);
                    }

                    // Runs before the result check, so a bare ERR_ token becomes its specific
                    // exception even when the provider also returned a nonzero code.
                    CheckAndThrowProviderException(responseString);

                    // Reached only when the reply is not one of the four tokens. The raw reply
                    // text goes into the CommonException message.
                    if (result != 0)
                    {
                        throw new CommonException(result, responseString.ToString());
                    }

                    // A new TResult instance is created only to call Preformat on the raw reply
                    // before deserializing, so each result type can adjust the text for its own
                    // shape.
                    responseObj = Utils.DeserializeXml<TResult>(new TResult().Preformat(responseString.ToString()));

                    // These are stored before the code checks below, so after a
                    // KktRcErrorException or RcErrorException the Last* properties still show the
                    // codes that caused it.
                    LastKktrc = responseObj.Kktrc;
                    LastRc = responseObj.Rc;
                    LastFnrc = responseObj.Fnrc;

                    // Only Kktrc and Rc decide success. Fnrc is recorded in LastFnrc but not
                    // checked. Each branch accepts 0 plus the codes of its enabled flags and tests
                    // Kktrc before Rc, so when both are unacceptable the Kktrc exception wins.
                    // Example: with only _paperIgnore set, Kktrc = 500 and Rc = 0 pass, but Kktrc
                    // = 501 throws KktRcErrorException.
                    if (_npeIgnore || _coverOpenIgnore || _paperIgnore)
                    {
                        // The seven branches cover every non-empty combination of the three flags,
                        // from all three down to each one alone, in that order. A more specific
                        // combination is never reached before a broader one.
                        if (_npeIgnore && _coverOpenIgnore && _paperIgnore)
                        {
                            PluginContext.Log.Warn($"Settings Ignore: NPE (506), Cover (501), Paper (500)");
                            // With all three flags set, the accepted values for each code are 0,
                            // 500, 501 and 506.
                            if (responseObj.Kktrc != 0 && responseObj.Kktrc != 506 && responseObj.Kktrc != 501 && responseObj.Kktrc != 500)
                            {
                                PluginContext.Log.Warn($"responseObj.Kktrc: {responseObj.Kktrc}");
                                // The numeric code is cast to ReturnCode for its message. The
                                // exception carries the parsed result and the raw reply, so
                                // callers can inspect both.
                                throw new KktRcErrorException(((ReturnCode)responseObj.Kktrc).GetMessage(), responseObj, responseString.ToString());
                            }
                            if (responseObj.Rc != 0 && responseObj.Rc != 506 && responseObj.Rc != 501 && responseObj.Rc != 500)
                            {
                                PluginContext.Log.Warn($"responseObj.Rc: {responseObj.Rc}");
                                throw new RcErrorException(((ReturnCode)responseObj.Rc).GetMessage(), responseObj, responseString.ToString());
                            }
                        }
                        else if (_npeIgnore && _coverOpenIgnore)
                        {
                            // Here 500 is not accepted, so a Kktrc or Rc of 500 throws.
                            PluginContext.Log.Warn($"Settings Ignore: NPE (506), Cover (501)");
                            if (responseObj.Kktrc != 0 && responseObj.Kktrc != 506 && responseObj.Kktrc != 501)
                            {
                                PluginContext.Log.Warn($"responseObj.Kktrc: {responseObj.Kktrc}");
                                throw new KktRcErrorException(((ReturnCode)responseObj.Kktrc).GetMessage(), responseObj, responseString.ToString());
                            }
                            if (responseObj.Rc != 0 && responseObj.Rc != 506 && responseObj.Rc != 501)
                            {
                                PluginContext.Log.Warn($"responseObj.Rc: {responseObj.Rc}");
                                throw new RcErrorException(((ReturnCode)responseObj.Rc).GetMessage(), responseObj, responseString.ToString());
                            }
                        }
                        else if (_npeIgnore && _paperIgnore)
                        {
                            // Here 501 is not accepted.
                            PluginContext.Log.Warn($"Settings Ignore: NPE (506), Paper (500)");
                            if (responseObj.Kktrc != 0 && responseObj.Kktrc != 506 && responseObj.Kktrc != 500)
                            {
                                PluginContext.Log.Warn($"responseObj.Kktrc: {responseObj.Kktrc}");
                                throw new KktRcErrorException(((ReturnCode)responseObj.Kktrc).GetMessage(), responseObj, responseString.ToString());
                            }
                            if (responseObj.Rc != 0 && responseObj.Rc != 506 && responseObj.Rc != 500)
                            {
                                PluginContext.Log.Warn($"responseObj.Rc: {responseObj.Rc}");
                                throw new RcErrorException(((ReturnCode)responseObj.Rc).GetMessage(), responseObj, responseString.ToString());
                            }
                        }
                        else if (_coverOpenIgnore && _paperIgnore)
                        {
                            // Here 506 is not accepted.
                            PluginContext.Log.Warn($"Settings Ignore: Cover (501), Paper (500)");
                            if (responseObj.Kktrc != 0 && responseObj.Kktrc != 501 && responseObj.Kktrc != 500)
                            {
                                PluginContext.Log.Warn($"responseObj.Kktrc: {responseObj.Kktrc}");
                                throw new KktRcErrorException(((ReturnCode)responseObj.Kktrc).GetMessage(), responseObj, responseString.ToString());
                            }
                            if (responseObj.Rc != 0 && responseObj.Rc != 501 && responseObj.Rc != 500)
                            {
                                PluginContext.Log.Warn($"responseObj.Rc: {responseObj.Rc}");
                                throw new RcErrorException(((ReturnCode)responseObj.Rc).GetMessage(), responseObj, responseString.ToString());
                            }
                        }
                        else if (_npeIgnore)
                        {
                            // From here down a single flag is set, so only 0 and that one code
                            // pass.
                            PluginContext.Log.Warn($"Settings Ignore: NPE (506)");
                            if (responseObj.Kktrc != 0 && responseObj.Kktrc != 506)
                            {
                                PluginContext.Log.Warn($"responseObj.Kktrc: {responseObj.Kktrc}");
                                throw new KktRcErrorException(((ReturnCode)responseObj.Kktrc).GetMessage(), responseObj, responseString.ToString());
                            }
                            if (responseObj.Rc != 0 && responseObj.Rc != 506)
                            {
                                PluginContext.Log.Warn($"responseObj.Rc: {responseObj.Rc}");
                                throw new RcErrorException(((ReturnCode)responseObj.Rc).GetMessage(), responseObj, responseString.ToString());
                            }
                        }
                        else if (_coverOpenIgnore)
                        {
                            PluginContext.Log.Warn($"Settings Ignore: Cover (501)");
                            if (responseObj.Kktrc != 0 && responseObj.Kktrc != 501)
                            {
                                PluginContext.Log.Warn($"responseObj.Kktrc: {responseObj.Kktrc}");
                                throw new KktRcErrorException(((ReturnCode)responseObj.Kktrc).GetMessage(), responseObj, responseString.ToString());
                            }
                            if (responseObj.Rc != 0 && responseObj.Rc != 501)
                            {
                                PluginContext.Log.Warn($"responseObj.Rc: {responseObj.Rc}");
                                throw new RcErrorException(((ReturnCode)responseObj.Rc).GetMessage(), responseObj, responseString.ToString());
                            }
                        }
                        else if (_paperIgnore)
                        {
                            PluginContext.Log.Warn($"Settings Ignore: Paper (500)");
                            if (responseObj.Kktrc != 0 && responseObj.Kktrc != 500)
                            {
                                PluginContext.Log.Warn($"responseObj.Kktrc: {responseObj.Kktrc}");
                                throw new KktRcErrorException(((ReturnCode)responseObj.Kktrc).GetMessage(), responseObj, responseString.ToString());
                            }
                            if (responseObj.Rc != 0 && responseObj.Rc != 500)
                            {
                                PluginContext.Log.Warn($"responseObj.Rc: {responseObj.Rc}");
                                throw new RcErrorException(((ReturnCode)responseObj.Rc).GetMessage(), responseObj, responseString.ToString());
                            }
                        }
                    }
                    else
                    {
                        // This warning is written on every successful reply when no flags are set,
                        // not only when something goes wrong.
                        PluginContext.Log.Warn($"Settings Ignore: Nothing");
                        if (responseObj.Kktrc != 0)
                        {
                            PluginContext.Log.Warn($"responseObj.Kktrc: {responseObj.Kktrc}");
                            throw new KktRcErrorException(((ReturnCode)responseObj.Kktrc).GetMessage(), responseObj, responseString.ToString());
                        }
                        if (responseObj.Rc != 0)
                        {
                            PluginContext.Log.Warn($"responseObj.Rc: {responseObj.Rc}");
                            throw new RcErrorException(((ReturnCode)responseObj.Rc).GetMessage(), responseObj, responseString.ToString());
                        }
                    }

                    // The code and ignore checks throw inside this try, so their exceptions reach
                    // the catch below and follow the same retry rule as transport errors.
                    break; // Если дошли сюда - завершили цикл и пошли дальше
                }
                catch (Exception ex)
                {
                    // Counts the failed attempt before deciding, so the fifth failure makes
                    // currentTimeCount equal retryTimeCount.
                    currentTimeCount++;
                    try
                    {
                        PluginContext.Log.Warn($"SparkService: try {currentTimeCount} failed");
                        PluginContext.Log.Warn($"SparkService: " + ex.Message);
                    }
                    catch (InvalidOperationException ioex)
                    {
                        LogException(ioex);
                    }

                    // Only SparkLibException is retried. Any other exception type is rethrown on
                    // its first occurrence, with the attempt logged but no wait.
                    bool isLibException = ex is SparkLibException;
                    //Если ошибка драйвера и инициализации ещё не было, необходимо инициализироваться
                    if (ex is SparkLibException && !initialized)
                    {
                        // Re-initialization is set up only by a driver-level failure. An ordinary
                        // rejected command never causes one.
                        needInitialize = true;
                    }

                    //Если попыток больше нет или не можем повторить - выходим
                    if (currentTimeCount == retryTimeCount || !isLibException)
                    {
                        // A bare throw keeps the original exception and its stack trace for the
                        // caller.
                        throw;
                    }

                    //иначе ждем сначала 300 мсек, потом 600, 1200, потом 2400 (2^(n-1))
                    Thread.Sleep((int)(retryBaseDelay * Math.Pow(2, (currentTimeCount - 1))));
                }
            }

            return responseObj;
        }

        private void CheckAndThrowProviderException(StringBuilder response)
        {
            // Null is rejected before conversion. An empty builder yields "" and passes every
            // check below without throwing.
            if (response == null) throw new ArgumentNullException(nameof(response));

            CheckAndThrowProviderException(response.ToString());
        }

        private void CheckAndThrowProviderException(string response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            // The whole reply must equal the token after trimming surrounding whitespace. A reply
            // that only contains "ERR_RUNTIME" inside other text is not matched and goes on to
            // normal parsing.
            if (response.Trim() == "ERR_RUNTIME")
            {
                throw new ErrRuntimeException();
            }

            if (response.Trim() == "ERR_CONNECTION")
            {
                throw new ErrConnectionException();
            }

            if (response.Trim() == "ERR_WAITING_INIT")
            {
                throw new ErrWaitingInitException();
            }

            // If none of the four tokens match, the method returns normally and the caller goes on
            // to check the numeric result.
            if (response.Trim() == "ERR_UNKNOWN")
            {
                throw new ErrUnknownException();
            }
        }

        /// <summary>
        /// CallerMemberName fills methodName with the calling member's name, so a failure inside
        /// Request is logged as "Request fault" along with the exception.
        /// </summary>
        private void LogException(Exception ex, [CallerMemberName] string methodName = null)
        {
            var message = $"{methodName} fault";
            PluginContext.Log.Error(message, ex);
        }
    }
}
