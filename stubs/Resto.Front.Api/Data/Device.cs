/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api.Data.Device and .Device.Settings): a
 * device's state and settings.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;

namespace Resto.Front.Api.Data.Device
{
    public enum State
    {
        Off,
        On
    }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }

    public interface ICashRegisterInfo
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public List<DeviceSetting> Settings { get; set; }
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; }
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; }
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
    }

    public enum DeviceNumberSettingKind
    {
        Simple
    }

    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal? MinValue { get; set; }
        public decimal? MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public class DeviceCustomEnumSetting : DeviceSetting
    {
        public bool IsList { get; set; }
        public List<DeviceCustomEnumSettingValue> Values { get; set; }
    }

    public class DeviceCustomEnumSettingValue
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    public class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
