/*
 * Describes every option of the receipt printer driver twice: as static default descriptors and as
 * live values read from a supplied settings object. The static constructor builds one descriptor
 * per option with its key, default value, label and, for numbers, bounds. Each instance wraps a
 * CashRegisterSettings, and each property finds its current value by scanning that object's list
 * for a matching key. The key strings are the only link between the two halves. A key written in a
 * descriptor must therefore match, character for character, the string its property looks up.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    /// <summary>
    /// Nothing is cached here, so every property access repeats the key lookup against the wrapped
    /// object.
    /// </summary>
    public class Spark130Settings
    {
        /// <summary>
        /// Set once in the constructor and never replaced. The constructor does not check for null,
        /// so a null argument only shows up as a NullReferenceException on the first property read.
        /// </summary>
        private readonly CashRegisterSettings _deviceSettings;

        public Spark130Settings(CashRegisterSettings settings)
        {
            _deviceSettings = settings;
        }

        /// <summary>
        /// Each property passes its key to GetSetting, and the requested type must match the
        /// runtime type of the stored setting. For example, PrintDiscount asks for a
        /// DeviceCustomEnumSetting under "PrintDiscount". A boolean stored under that key would
        /// make the cast throw, and a missing key yields null.
        /// </summary>
        public DeviceBooleanSetting PrintReportOnOpenShift => GetSetting<DeviceBooleanSetting>("PrintReportOnOpenShift");
        public DeviceBooleanSetting IgnoreNPESensorError => GetSetting<DeviceBooleanSetting>("IgnoreNPESensorError");
        public DeviceBooleanSetting IgnorePaperSensorError => GetSetting<DeviceBooleanSetting>("IgnorePaperSensorError");
        public DeviceBooleanSetting IgnoreCoverOpenError => GetSetting<DeviceBooleanSetting>("IgnoreCoverOpenError");
        /// <summary>
        /// Reads the key "CorrectDateTime", which is the Name given to CorrectDateTimeSetting
        /// below.
        /// </summary>
        public DeviceBooleanSetting CorrectDateTime => GetSetting<DeviceBooleanSetting>("CorrectDateTime");
        public DeviceBooleanSetting Use1084 => GetSetting<DeviceBooleanSetting>("Use1084");
        public DeviceBooleanSetting UseTextBlocks => GetSetting<DeviceBooleanSetting>("UseTextBlocks");
        public DeviceBooleanSetting DoNotPrintQuantity => GetSetting<DeviceBooleanSetting>("DoNotPrintQuantity");
        public DeviceBooleanSetting UseDummySparkService => GetSetting<DeviceBooleanSetting>("UseDummySparkService");
        public DeviceStringSetting CorrectionAddress => GetSetting<DeviceStringSetting>("CorrectionAddress");
        public DeviceStringSetting CorrectionPlace => GetSetting<DeviceStringSetting>("CorrectionPlace");
        public DeviceBooleanSetting PrintTableNumber => GetSetting<DeviceBooleanSetting>("PrintTableNumber");
        public DeviceBooleanSetting PrintOrderNumber => GetSetting<DeviceBooleanSetting>("PrintOrderNumber");
        public DeviceBooleanSetting PrintCashNumber => GetSetting<DeviceBooleanSetting>("PrintCashNumber");
        public DeviceBooleanSetting DoNotPrint => GetSetting<DeviceBooleanSetting>("DoNotPrint");
        public DeviceBooleanSetting PrintFullCashierName => GetSetting<DeviceBooleanSetting>("PrintFullCashierName");
        /// <summary>
        /// The key "PrintCorrectionReceiptSaleSetting" carries the Setting suffix, matching the
        /// Name in the descriptor of the same name, while the property name does not.
        /// </summary>
        public DeviceBooleanSetting PrintCorrectionReceiptSale => GetSetting<DeviceBooleanSetting>("PrintCorrectionReceiptSaleSetting");
        public DeviceBooleanSetting PrintCorrectionReceipt => GetSetting<DeviceBooleanSetting>("PrintCorrectionReceipt");
        public DeviceBooleanSetting PrintRefundReceipt => GetSetting<DeviceBooleanSetting>("PrintRefundReceipt");
        public DeviceStringSetting OrderSource => GetSetting<DeviceStringSetting>("OrderSource");
        public DeviceBooleanSetting DoNotPrintZReport => GetSetting<DeviceBooleanSetting>("DoNotPrintZReport");
        /// <summary>
        /// Returns the list-style enum setting whose choices are defined in the static constructor
        /// as Total, Unit and Disabled.
        /// </summary>
        public DeviceCustomEnumSetting PrintDiscount => GetSetting<DeviceCustomEnumSetting>("PrintDiscount");
        public DeviceCustomEnumSetting PrintIncrease => GetSetting<DeviceCustomEnumSetting>("PrintIncrease");
        /// <summary>
        /// GetSetting does no range check, so the minimum and maximum set in the static constructor
        /// are not enforced by this lookup.
        /// </summary>
        public DeviceNumberSetting SparkServicePort => GetSetting<DeviceNumberSetting>("SparkServicePort");
        public DeviceNumberSetting SparkServiceId => GetSetting<DeviceNumberSetting>("SparkServiceId");
        public DeviceNumberSetting SparkLibResponseLength => GetSetting<DeviceNumberSetting>("SparkLibResponseLength");
        public DeviceNumberSetting SparkFont0Width => GetSetting<DeviceNumberSetting>("SparkFont0Width");

        public DeviceNumberSetting SparkFont1Width => GetSetting<DeviceNumberSetting>("SparkFont1Width");

        /// <summary>
        /// Reads the key "SparkFont2Size", which is the Name given to SparkFont2SizeSetting.
        /// </summary>
        public DeviceNumberSetting SparkFont2Size => GetSetting<DeviceNumberSetting>("SparkFont2Size");


        /// <summary>
        /// Passed straight through from the wrapped object, with no key lookup.
        /// </summary>
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems => _deviceSettings.FiscalRegisterTaxItems;


        /// <summary>
        /// FirstOrDefault scans the list in order and returns the first setting whose Name equals
        /// the key under ordinal, case-sensitive string equality, so with duplicate keys the
        /// earliest entry wins. When nothing matches, it returns null, and casting null to the
        /// reference type T gives null rather than throwing. A match of the wrong runtime type
        /// throws InvalidCastException. A null Settings list makes FirstOrDefault throw
        /// ArgumentNullException.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T) _deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }

        /// <summary>
        /// One default descriptor per option, assigned only in the static constructor. Being
        /// readonly, the fields cannot be reassigned, but the objects keep settable properties, so
        /// a change to one is seen by every reader of the type.
        /// </summary>
        public static readonly DeviceNumberSetting SparkServiceIdSetting;
        public static readonly DeviceNumberSetting SparkServicePortSetting;
        public static readonly DeviceNumberSetting SparkLibResponseLengthSetting;
        public static readonly DeviceNumberSetting SparkFont0WidthSetting;
        public static readonly DeviceNumberSetting SparkFont1WidthSetting;
        public static readonly DeviceNumberSetting SparkFont2SizeSetting;
        public static readonly DeviceBooleanSetting CorrectDateTimeSetting;
        public static readonly DeviceBooleanSetting Use1084Setting;
        public static readonly DeviceBooleanSetting UseTextBlocksSetting;
        public static readonly DeviceBooleanSetting IgnoreNPESensorErrorSetting;
        public static readonly DeviceBooleanSetting IgnorePaperSensorErrorSetting;
        public static readonly DeviceBooleanSetting IgnoreCoverOpenErrorSetting;
        public static readonly DeviceBooleanSetting DoNotPrintQuantitySetting;
        public static readonly DeviceBooleanSetting PrintReportOnOpenShiftSetting;
        public static readonly DeviceStringSetting CorrectionAddressSetting;
        public static readonly DeviceStringSetting CorrectionPlaceSetting;
        public static readonly DeviceBooleanSetting PrintTableNumberSetting;
        public static readonly DeviceBooleanSetting PrintOrderNumberSetting;
        public static readonly DeviceBooleanSetting PrintCashNumberSetting;
        public static readonly DeviceBooleanSetting PrintFullCashierNameSetting;
        public static readonly DeviceCustomEnumSetting PrintDiscountSetting;
        public static readonly DeviceCustomEnumSetting PrintIncreaseSetting;
        public static readonly DeviceBooleanSetting PrintCorrectionReceiptSetting;
        public static readonly DeviceBooleanSetting PrintRefundReceiptSetting;
        public static readonly DeviceBooleanSetting PrintCorrectionReceiptSaleSetting;
        public static readonly DeviceStringSetting OrderSourceSetting;
        public static readonly DeviceBooleanSetting DoNotPrintZReportSetting;


        /// <summary>
        /// Runs once, before the first instance is created or any static field is read. No
        /// descriptor reads another, so the order of the assignments below does not matter.
        /// </summary>
        static Spark130Settings()
        {
            // A port must lie in 1024..65535, with 8800 as the default. The same 65535 ceiling is
            // reused as the upper bound of the id and response-length settings.
            const int MaxPortNumber = 65535;
            const int DefaultPortNumber = 8800;
            const int MinPortNumber = 1024;
            const int DefaultResponseLength = 4096;

            // Characters per line. Font0 defaults to 64 and Font1 to 44, and both are bounded to
            // 20..68 because the Font1 descriptor reuses the Font0 limits.
            const int DefaultFont0Width = 64;
            const int MaxFont0Width = 68;
            const int MinFont0Width = 20;

            const int DefaultFont1Width = 44;
            // Font2 size ranges from 1 to 8, with 4 as the default.
            const int MinFont2Size = 1;
            const int MaxFont2Size = 8;
            const int DefaultFont2Size = 4;

            // Starts at 0 and may range from 0 to 65535.
            SparkServiceIdSetting = new DeviceNumberSetting
            {
                Name = "SparkServiceId",
                Value = 0,
                Label = "ID ККТ SparkService",
                MaxValue = MaxPortNumber,
                MinValue = 0,
                SettingKind = DeviceNumberSettingKind.Simple
            };

            // The default of 8800 lies inside 1024..65535, so ports below 1024 cannot be chosen.
            SparkServicePortSetting = new DeviceNumberSetting
            {
                Name = "SparkServicePort",
                Value = DefaultPortNumber,
                Label = "Порт SparkService",
                MaxValue = MaxPortNumber,
                MinValue = MinPortNumber,
                SettingKind = DeviceNumberSettingKind.Simple
            };

            // The default of 4096 may be changed to anything from 0 up to 65535.
            SparkLibResponseLengthSetting = new DeviceNumberSetting
            {
                Name = "SparkLibResponseLength",
                Value = DefaultResponseLength,
                Label = "Длина ответа SparkService",
                MaxValue = MaxPortNumber,
                MinValue = 0,
                SettingKind = DeviceNumberSettingKind.Simple
            };

            SparkFont0WidthSetting = new DeviceNumberSetting
            {
                Name = "SparkFont0Width",
                Value = DefaultFont0Width,
                Label = "Font0: Символов в строке",
                MaxValue = MaxFont0Width,
                MinValue = MinFont0Width,
                SettingKind = DeviceNumberSettingKind.Simple
            };
            // The default of 44 falls inside the shared 20..68 range, well below the Font0 default
            // of 64.
            SparkFont1WidthSetting = new DeviceNumberSetting
            {
                Name = "SparkFont1Width",
                Value = DefaultFont1Width,
                Label = "Font1: Символов в строке",
                MaxValue = MaxFont0Width,
                MinValue = MinFont0Width,
                SettingKind = DeviceNumberSettingKind.Simple
            };

            // Assigned to SparkFont2SizeSetting and keyed "SparkFont2Size", the key the
            // SparkFont2Size property looks up.
            SparkFont2SizeSetting = new DeviceNumberSetting
            {
                Name = "SparkFont2Size",
                Value = DefaultFont2Size,
                Label = "Размер шрифта Font2",
                MaxValue = MaxFont2Size,
                MinValue = MinFont2Size,
                SettingKind = DeviceNumberSettingKind.Simple
            };


            // For the boolean descriptors, Value is the initial state; time correction starts
            // enabled.
            CorrectDateTimeSetting = new DeviceBooleanSetting
            {
                Name = "CorrectDateTime",
                Value = true,
                Label = "Корректировать Время ККТ"
            };

            Use1084Setting = new DeviceBooleanSetting
            {
                Name = "Use1084",
                Value = false,
                Label = "Иcпользовать тег 1084"
            };

            UseTextBlocksSetting = new DeviceBooleanSetting
            {
                Name = "UseTextBlocks",
                Value = true,
                Label = "Печать текста блоками"
            };

            // Of the three sensor descriptors, only this one starts true. IgnorePaperSensorError
            // and IgnoreCoverOpenError start false.
            IgnoreNPESensorErrorSetting = new DeviceBooleanSetting
            {
                Name = "IgnoreNPESensorError",
                Value = true,
                Label = "Игнорировать \"Бумага заканчивается\""
            };

            IgnorePaperSensorErrorSetting = new DeviceBooleanSetting
            {
                Name = "IgnorePaperSensorError",
                Value = false,
                Label = "Игнорировать \"Бумага отсутствует\""
            };

            IgnoreCoverOpenErrorSetting = new DeviceBooleanSetting
            {
                Name = "IgnoreCoverOpenError",
                Value = false,
                Label = "Игнорировать \"Открыта крышка\""
            };

            // Starts true, so hiding the quantity is the default.
            DoNotPrintQuantitySetting = new DeviceBooleanSetting
            {
                Name = "DoNotPrintQuantity",
                Value = true,
                Label = "Не печатать количество"
            };

            // Starts enabled, like table number, order number and full cashier name below. Cash
            // number is the one print-detail flag that starts false.
            PrintReportOnOpenShiftSetting = new DeviceBooleanSetting
            {
                Name = "PrintReportOnOpenShift",
                Value = true,
                Label = "Печатать отчет об открытии смены"
            };

            CorrectionAddressSetting = new DeviceStringSetting
            {
                Name = "CorrectionAddress",
                Value = string.Empty,
                Label = "Адрес расчета для коррекции"
            };

            CorrectionPlaceSetting = new DeviceStringSetting
            {
                Name = "CorrectionPlace",
                Value = string.Empty,
                Label = "Место расчета для коррекции"
            };

            PrintTableNumberSetting = new DeviceBooleanSetting
            {
                Name = "PrintTableNumber",
                Value = true,
                Label = "Печатать номер стола"
            };

            PrintOrderNumberSetting = new DeviceBooleanSetting
            {
                Name = "PrintOrderNumber",
                Value = true,
                Label = "Печатать номер заказа"
            };

            PrintCashNumberSetting = new DeviceBooleanSetting
            {
                Name = "PrintCashNumber",
                Value = false,
                Label = "Печатать номер кассы"
            };
            PrintFullCashierNameSetting = new DeviceBooleanSetting
            {
                Name = "PrintFullCashierName",
                Value = true,
                Label = "Печатать имя и фамилию"
            };

            // A list-style enum with three choices: Total, Unit and Disabled. Exactly one choice,
            // Disabled, has IsDefault set to true.
            PrintDiscountSetting = new DeviceCustomEnumSetting
            {
                Name = "PrintDiscount",
                Label = "Печатать скидку",
                IsList = true,
                Values = new List<DeviceCustomEnumSettingValue>
                {
                    new DeviceCustomEnumSettingValue {Name = "Total", IsDefault = false, Label = "В конце чека"},
                    new DeviceCustomEnumSettingValue {Name = "Unit", IsDefault = false, Label = "На позицию"},
                    new DeviceCustomEnumSettingValue {Name = "Disabled", IsDefault = true, Label = "Не печатать"}
                }
            };

            // Same three choices and the same default as the discount setting, but built as a
            // separate list, so editing one descriptor's values leaves the other unchanged.
            PrintIncreaseSetting = new DeviceCustomEnumSetting
            {
                Name = "PrintIncrease",
                Label = "Печатать надбавку",
                IsList = true,
                Values = new List<DeviceCustomEnumSettingValue>
                {
                    new DeviceCustomEnumSettingValue {Name = "Total", IsDefault = false, Label = "В конце чека"},
                    new DeviceCustomEnumSettingValue {Name = "Unit", IsDefault = false, Label = "На позицию"},
                    new DeviceCustomEnumSettingValue {Name = "Disabled", IsDefault = true, Label = "Не печатать"}
                }
            };

            // Both correction-receipt descriptors start true, while the refund-receipt descriptor
            // below starts false.
            PrintCorrectionReceiptSetting = new DeviceBooleanSetting
            {
                Name = "PrintCorrectionReceipt",
                Value = true,
                Label = "Печатать Чек Коррекции Возврат Прихода"
            };

            PrintRefundReceiptSetting = new DeviceBooleanSetting
            {
                Name = "PrintRefundReceipt",
                Value = false,
                Label = "Печатать Чек Возврат Прихода"
            };


            // Its Name keeps the Setting suffix, and the PrintCorrectionReceiptSale property looks
            // up exactly that string.
            PrintCorrectionReceiptSaleSetting = new DeviceBooleanSetting
            {
                Name = "PrintCorrectionReceiptSaleSetting",
                Value = true,
                Label = "Печатать Чек Коррекции Прихода"
            };

            // The default is a single comma-separated string of six codes with no spaces; nothing
            // in this class splits or validates it.
            OrderSourceSetting = new DeviceStringSetting
            {
                Name = "OrderSource",
                Value = "COUNTER,CAFE,COLDKIOSK,DT,WUW,CSO",
                Label = "Источники заказа"
            };

            // Starts true, matching the negated wording of its key.
            DoNotPrintZReportSetting = new DeviceBooleanSetting
            {
                Name = "DoNotPrintZReport",
                Value = true,
                Label = "Не печатать Z отчет"
            };
        }
    }
}
