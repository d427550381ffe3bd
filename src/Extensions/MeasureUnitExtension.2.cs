/*
 * Maps a product's measuring unit name to the register's unit code.
 */
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions {
    internal static class MeasureUnitExtension {
        public static int MeasureUnitToRegister(IProduct currentProduct) {
            // Names match exactly and case-sensitively. An unknown or null name falls to default
            // and gets 0, the same code as "шт".
            switch (currentProduct.MeasuringUnit.Name) {
                case "шт":
                    return 0;
                case "г":
                    return 10;
                case "кг":
                    return 11;
                case "т":
                    return 12;
                case "мл":
                    return 40;
                case "л":
                    return 41;
                default:
                    return 0;
            }
        }
    }
}
