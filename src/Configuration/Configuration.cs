/*
 * Copies the GTINCodeEmulation driver parameter from the app config into FFD12GtinString.
 * LoadConfig must run before the property is read. When the parameter is absent, the property
 * keeps its previous value, which is null if it was never set.
 */
using System;
using System.Configuration;
using System.Linq;
using Resto.Front.Api.Spark130.FFD12.Plugin.AppConfig.Data;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Configuration
{
    public static class Configuration
    {
        public static string FFD12GtinString { get; private set; }

        // Загрузка конфига
        public static void LoadConfig()
        {
            // Reading CustomDriverParameterList runs the static constructor of
            // CustomDriverParameters, which loads the section. The name comparison is ordinal and
            // case-sensitive.
            var customGTINCode = CustomDriverParameters.CustomDriverParameterList.FirstOrDefault(parameter => parameter.Name.Equals("GTINCodeEmulation"));
            if (customGTINCode != null)
            {
                FFD12GtinString = customGTINCode.Value;
            }
        }





    }
}
