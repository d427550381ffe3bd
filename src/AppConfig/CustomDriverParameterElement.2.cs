/*
 * Holds one configured driver parameter, read from its "name" and "value" attributes. Both are
 * marked required, so the configuration system reports an error when either is missing.
 */
using System.Configuration;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig {
    public class CustomDriverParameterElement: ConfigurationElement {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("value", IsRequired = true)]
        public string Value {
            get { return (string)this["value"]; }
            set { this["value"] = value; }
        }
    }
}
