/*
 * Element collection for driver parameters. It creates CustomDriverParameterElement entries and
 * keys them by their name attribute.
 */
using System.Configuration;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig
{
    /// <summary>
    /// The <see cref="CustomDriverParameterCollection"/> class allows you to create a collection of parameter elements in the App.config
    /// </summary>
    public class CustomDriverParameterCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new CustomDriverParameterElement();
        }

        /// <summary>
        /// The name attribute is the key the configuration system uses to tell entries in the
        /// collection apart.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((CustomDriverParameterElement)element).Name;
        }
    }
}
