/*
 * Maps a product's measuring unit name to the register's numeric unit code. A name not in the list
 * gives 0.
 */
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device.Tasks;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class MeasureUnitExtension
    {
        public static int MeasureUnitToRegister(this IProduct currentProduct)
        {
            // Names are compared exactly and case-sensitively; an unlisted or differently written
            // unit gets 0, the same code as the first case.
            switch (currentProduct.MeasuringUnit.Name)
            {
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
