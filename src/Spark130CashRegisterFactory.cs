/*
 * Builds the register's default device settings once, in the constructor, and creates device
 * instances on request. The defaults gather every public static DeviceSetting field of
 * Spark130Settings by reflection, fix the fiscal data format to 1.2, and list the payment types
 * and VAT rates offered. Create checks the settings and passes them, with the device id, to
 * Spark130CashRegister. The factory derives from MarshalByRefObject and its lease never expires,
 * so it can be used across an application-domain boundary for as long as the host holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    /// <summary>
    ///     Создает модель кассы из кода драйвера. Класс включает в себя видимое название драйвера,
    ///     информацию о настройках оборудования по умолчанию и метод, создающий объект кассы,
    ///     с которым будет работать система.
    /// </summary>
    internal sealed class Spark130CashRegisterFactory : MarshalByRefObject, Devices.ICashRegisterFactory
    {
        /// <summary>
        /// Returning null gives the remoting lease an infinite lifetime, so the host's proxy is not
        /// disconnected after idle time.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public Spark130CashRegisterFactory()
        {
            // Built only here, so every read of DefaultDeviceSettings returns the same object.
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        // Обязательные свойства
        public string FactoryCode => CashRegisterName;
        public string Description => CashRegisterName;
        public string CodeName => CashRegisterName;
        public DeviceSettings DefaultDeviceSettings { get; }

        private CashRegisterSettings InitDefaultDeviceSettings()
        {
            // Every public static field of Spark130Settings must hold a DeviceSetting, or the cast
            // throws InvalidCastException; a null field passes the cast and adds a null entry. The
            // order of the settings follows GetFields, which does not guarantee declaration order.
            var cashRegisterSettings = new CashRegisterSettings
            {
                FactoryCode = FactoryCode,
                Description = Description,
                Settings = typeof(Spark130Settings)
                    .GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Select(info => (DeviceSetting) info.GetValue(null)).ToList(),

                OfdProtocolVersion = new DeviceCustomEnumSetting
                {
                    Name = "OfdProtocolVersion",
                    Label = "Версия ФФД",
                    Values = new List<DeviceCustomEnumSettingValue>
                    {
                        new DeviceCustomEnumSettingValue
                        {
                            // This is the only version offered and it is the default, so no other
                            // format can be chosen.
                            Name = "1.2",
                            IsDefault = true,
                            Label = "1.2"
                        }
                    }
                },
                FiscalRegisterPaymentTypes = new List<FiscalRegisterPaymentType>
                {
                    new FiscalRegisterPaymentType {Id = "1", Name = "Наличные"},
                    new FiscalRegisterPaymentType {Id = "2", Name = "Безналичные"},
                    new FiscalRegisterPaymentType {Id = "3", Name = "Аванс"},
                    new FiscalRegisterPaymentType {Id = "4", Name = "Кредит"},
                    new FiscalRegisterPaymentType {Id = "5", Name = "Иное"}
                },
                FiscalRegisterTaxItems = new List<FiscalRegisterTaxItem>
                {
                    new FiscalRegisterTaxItem("1", true, false, 20, "НДС 20%"),
                    new FiscalRegisterTaxItem("2", true, false, 10, "НДС 10%"),
                    new FiscalRegisterTaxItem("3", true, true, 20, "НДС 20/120"),
                    new FiscalRegisterTaxItem("4", true, true, 10, "НДС 10/110"),
                    new FiscalRegisterTaxItem("5", true, false, 0, "НДС 0%"),
                    new FiscalRegisterTaxItem("6", false, false, 0, "Без НДС"),
                    new FiscalRegisterTaxItem("7", true, false, 5, "НДС 5%"),
                    new FiscalRegisterTaxItem("8", true, false, 7, "НДС 7%"),
                    new FiscalRegisterTaxItem("9", true, true, 5, "НДС 5/105"),
                    new FiscalRegisterTaxItem("10", true, true, 7, "НДС 7/107"),
                    new FiscalRegisterTaxItem("11", true, false, 22, "НДС 22%"),
                    new FiscalRegisterTaxItem("12", true, true, 22, "НДС 22/122")
                }
            };

            return cashRegisterSettings;
        }

        // Обязательные методы
        public Devices.ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            // Only settings is checked, so deviceId may be Guid.Empty and is passed on unchanged.
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Each call makes a new register instance, and the factory keeps no reference to it.
            return new Spark130CashRegister(deviceId, settings);
        }

        // Свойства драйвера
        private const string CashRegisterName = "СПАРК-130-Ф (ФФД 1.2)";
    }
}
