/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api.Exceptions): the exceptions the plugin
 * throws or catches.
 */
using System;

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class CannotCreateEntityException : Exception
    {
        public CannotCreateEntityException(string message) : base(message) { }
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }

        public DeviceException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class DeviceRegistrationException : DeviceException
    {
        public DeviceRegistrationException(string message) : base(message) { }
    }
}
