/*
 * Checks the factory's default settings against the settings declared on Spark130Settings, and
 * checks the guard in Create. Reflection reads every public static field as a DeviceSetting. The
 * defaults must hold exactly that many settings, and each of them. Then every DeviceSetting
 * property of a Spark130Settings view built over the defaults must be found, except two that the
 * test expects to be absent.
 */
using System;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Spark130.FFD12.Plugin;
using Xunit;

namespace Spark130.Tests
{
    public class FactoryTests
    {
        [Fact]
        public void DefaultSettingsHoldEverySettingAndCreateNeedsSettings()
        {
            var factory = new Spark130CashRegisterFactory();
            var defaults = (CashRegisterSettings)factory.DefaultDeviceSettings;

            // Each declared default is offered, and the register reads it back under its key.
            var declared = typeof(Spark130Settings).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => (DeviceSetting)f.GetValue(null)).ToList();
            // An equal count, together with each declared setting being contained, leaves no room
            // for extra defaults.
            Assert.Equal(declared.Count, defaults.Settings.Count);
            Assert.All(declared, d => Assert.Contains(d, defaults.Settings));
            var view = new Spark130Settings(defaults);
            foreach (var property in typeof(Spark130Settings).GetProperties().Where(p => typeof(DeviceSetting).IsAssignableFrom(p.PropertyType)))
            {
                var setting = (DeviceSetting)property.GetValue(view);
                // UseDummySparkService and DoNotPrint exist as properties but are given no
                // default, so the view returns null for them.
                if (property.Name == "UseDummySparkService" || property.Name == "DoNotPrint")
                {
                    Assert.Null(setting);
                }
                else
                {
                    Assert.True(setting != null, property.Name + " is not offered");
                }
            }

            // The defaults fix the OFD protocol to a single 1.2 entry. They also give five payment
            // types with ids 1 to 5, and twelve tax items.
            Assert.Equal("1.2", defaults.OfdProtocolVersion.Values.Single().Name);
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, defaults.FiscalRegisterPaymentTypes.Select(t => t.Id));
            Assert.Equal(12, defaults.FiscalRegisterTaxItems.Count);

            Assert.IsType<Spark130CashRegister>(factory.Create(Guid.NewGuid(), defaults));
            // Create accepts the defaults but rejects null settings with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => factory.Create(Guid.NewGuid(), null));
        }
    }
}
