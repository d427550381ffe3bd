/*
 * Loads driver parameters from the app config into one process-wide list, which code can also add
 * to or remove from at run time. The static constructor runs on first use of
 * CustomDriverParameters and copies each configured name/value pair into a read-only
 * CustomDriverParameter. Readers then walk that list through CustomDriverParameterList.
 */
using System.Collections.Generic;
using System.Configuration;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig.Data {
    public class CustomDriverParameter {
        private string name;
        private string value;

        public string Name { get { return name; } }

        public string Value { get { return value; } }

        public CustomDriverParameter(string _name, string _value) {
            this.name = _name;
            this.value = _value;
        }
    }

    public static class CustomDriverParameters {
        static CustomDriverParameters() {
            // A missing section makes the as-cast give null, so the list stays empty and loading
            // does not fail.
            CashRegisterConfigurationSection config = ConfigurationManager.GetSection(CashRegisterConfigurationSection.SectionName) as CashRegisterConfigurationSection;
            if (config != null) {
                foreach (CustomDriverParameterElement element in config.CustomDriverParameters) {
                    AddCustomDriverParameter(new CustomDriverParameter(element.Name, element.Value));
                }
            }
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so this list already
        /// exists when the constructor fills it.
        /// </summary>
        private static readonly List<CustomDriverParameter> _customDriverParameterList = new List<CustomDriverParameter>();

        public static IEnumerable<CustomDriverParameter> CustomDriverParameterList {
            get {
                // Yields straight from the live list, so an add or remove made while a caller is
                // still enumerating makes List<T> throw InvalidOperationException.
                foreach (CustomDriverParameter item in _customDriverParameterList) {
                    yield return item;
                }
            }
        }
        public static void AddCustomDriverParameter(CustomDriverParameter _customDriverParameter) {
            if (_customDriverParameterList == null) {
                return;
            }

            // CustomDriverParameter does not override Equals, so this compares references. Two
            // separate objects with the same Name and Value are both added, and removal finds only
            // the exact instance that was added.
            if (!_customDriverParameterList.Contains(_customDriverParameter)) {
                _customDriverParameterList.Add(_customDriverParameter);
            }
        }

        public static void RemoveCustomDriverParameter(CustomDriverParameter _customDriverParameter) {
            if (_customDriverParameterList == null) {
                return;
            }

            if (_customDriverParameterList.Contains(_customDriverParameter)) {
                _customDriverParameterList.Remove(_customDriverParameter);
            }
        }
    }
}
