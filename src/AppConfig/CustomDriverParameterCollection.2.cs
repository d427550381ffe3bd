/*
 * Element collection for the driver parameters. The configuration system calls CreateNewElement
 * for each "parameter" item it reads and keys every item by its Name attribute.
 */
using System.Configuration;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig {
    public class CustomDriverParameterCollection: ConfigurationElementCollection {
        protected override ConfigurationElement CreateNewElement() {
            return new CustomDriverParameterElement();
        }

        protected override object GetElementKey(ConfigurationElement element) {
            return ((CustomDriverParameterElement)element).Name;
        }
    }
}
