/*
 * Copies the "GTINCodeEmulation" driver parameter into FFD12GtinString when LoadConfig runs. The
 * name match is exact and case-sensitive, and when the parameter is absent the property keeps its
 * previous value, which starts as null.
 */
using System.Linq;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Configuration {
    public static class Configuration {
        public static string FFD12GtinString { get; private set; }

        public static void LoadConfig() {
            var gtinEmulationParameter = AppConfig.Data.CustomDriverParameters.CustomDriverParameterList.FirstOrDefault(parameter => parameter.Name.Equals("GTINCodeEmulation"));
            if (gtinEmulationParameter != null) {
                FFD12GtinString = gtinEmulationParameter.Value;
            }
        }
    }
}
