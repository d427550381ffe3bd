/*
 * Converts a cheque transfer type into the numeric code the register uses.
 */
using Resto.Front.Api.Data.Device.Tasks;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions {
    internal static class ChequeTransferTypeExtension {
        /// <summary>
        /// Card through Avans map to 1–7 in the order listed here. Any other value gives null, so
        /// callers must handle an unmapped type rather than expect a default code.
        /// </summary>
        public static uint? MapTransferTypeToRegister(this ChequeTransferType transferType) {
            switch (transferType) {
                case ChequeTransferType.Card:

                    return 1;

                case ChequeTransferType.Money:

                    return 2;

                case ChequeTransferType.CashOnDelivery:

                    return 3;

                case ChequeTransferType.Egais:

                    return 4;

                case ChequeTransferType.Coupon:

                    return 5;

                case ChequeTransferType.Mobile:

                    return 6;

                case ChequeTransferType.Avans:

                    return 7;

                default:

                    return null;
            }
        }
    }
}
