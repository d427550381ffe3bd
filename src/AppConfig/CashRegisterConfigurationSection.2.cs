/*
 * Defines the app-config section that the driver-parameter loader reads. ConfigurationManager
 * finds it by SectionName, and its one property exposes the CustomDriverParameters element, whose
 * children are written as "parameter" items.
 */
using System.Configuration;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig {
    public class CashRegisterConfigurationSection: ConfigurationSection {
        public const string SectionName = "CashRegisterConfigurationSection";
        private const string CustomDriverParameterElementCollectionName = "CustomDriverParameters";

        [ConfigurationProperty(CustomDriverParameterElementCollectionName)]
        [ConfigurationCollection(typeof(CustomDriverParameterCollection), AddItemName = "parameter")]
        public CustomDriverParameterCollection CustomDriverParameters {
            get { return (CustomDriverParameterCollection)this[CustomDriverParameterElementCollectionName]; }
        }
    }
}
