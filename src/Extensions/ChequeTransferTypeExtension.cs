/*
 * Converts a front-office cheque payment type into the numeric code the register expects, 1
 * through 7. Any value not listed returns null, so callers can tell an unsupported type apart from
 * a real code.
 */
using Resto.Front.Api.Data.Device.Tasks;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class ChequeTransferTypeExtension
    {
        public static uint? MapTransferTypeToRegister(this ChequeTransferType transferType)
        {
            switch (transferType)
            {
                case ChequeTransferType.Nal:
                    return 1;
                case ChequeTransferType.Ethda:
                    return 2;
                case ChequeTransferType.Cred:
                    return 3;
                case ChequeTransferType.IntdCred:
                    return 4;
                case ChequeTransferType.Namb:
                    return 5;
                case ChequeTransferType.Sber:
                    return 6;
                case ChequeTransferType.Avans:
                    return 7;
                // Any other enum value, including an undefined number cast to the enum, gives null
                // rather than a guessed code.
                default:
                    return null;
            }
        }
    }
}
