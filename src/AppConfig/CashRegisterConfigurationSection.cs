/*
 * Declares the config section that holds custom driver parameters as a named collection of
 * parameter elements.
 */
using System.Configuration;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig
{
    /// <summary>
    /// The <see cref="CashRegisterConfigurationSection"/> class allows you to read CashRegisterConfigurationSection settings from App.config file
    /// </summary>
    public class CashRegisterConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Section name
        /// </summary>
        public const string SectionName = "CashRegisterConfigurationSection";

        /// <summary>
        /// Element name
        /// </summary>
        private const string CustomDriverParameterElementCollectionName = "CustomDriverParameters";

        /// <summary>
        /// Binds the child element CustomDriverParameters. Inside it, each entry is written as a
        /// parameter element with name and value attributes.
        /// </summary>
        [ConfigurationProperty(CustomDriverParameterElementCollectionName)]
        [ConfigurationCollection(
            typeof(CustomDriverParameterCollection),
            AddItemName = "parameter"
        )
        ]
        public CustomDriverParameterCollection CustomDriverParameters
        {
            // The base indexer returns the collection created by the configuration system; when
            // the element is missing from the file, the collection is empty.
            get { return (CustomDriverParameterCollection)base[CustomDriverParameterElementCollectionName]; }
        }
    }
}
