/*
 * One driver parameter element with required name and value attributes. The configuration system
 * reports an error when either attribute is missing.
 */
using System.Configuration;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig
{
    /// <summary>
    /// The <see cref="CustomDriverParameterElement"/> class allows you to read parameter from element in the App.config
    /// </summary>
    public class CustomDriverParameterElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("value", IsRequired = true)]
        public string Value
        {
            get { return (string)this["value"]; }
            set { this["value"] = value; }
        }
    }
}
