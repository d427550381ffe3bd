/*
 * Turns an item category string into a register category number.
 */
namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions {
    internal static class MappingExtension {
        public static uint? MapItemCategoryToRegister(this string itemCategory) {
            uint intCat;
            // Only whole numbers from 0 to 33 are kept: "5" gives 5, while "34", "-1", text or
            // null give null.
            if (uint.TryParse(itemCategory, out intCat)) {
                if (intCat <= 33) {
                    return intCat;
                }

                return null;
            }
            else {
                return null;
            }
        }
    }
}
