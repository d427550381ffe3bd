/*
 * Turns an item category string into a register code. Only whole numbers from 0 to 33 are
 * accepted; anything else gives null.
 */
namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class MappingExtension
    {
        public static uint? MapItemCategoryToRegister(this string itemCategory)
        {
            if (!uint.TryParse(itemCategory, out var result))
            {
                return null;
            }

            // Examples: "12" gives 12; "34" fails this check; "-1" and "abc" already fail TryParse
            // for uint.
            if (result > 33u)
            {
                return null;
            }

            return result;
        }
    }
}
