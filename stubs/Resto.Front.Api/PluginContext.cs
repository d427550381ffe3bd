/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api): the plugin entry point, the static context
 * the front hands to a loaded plugin, its log and its operation service. Only the members the
 * plugin uses; the host program (stubs/FrontHost) or a test sets the context up.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Users;
using Resto.Front.Api.Devices;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }

        public static IOperationService Operations { get; set; }

        public static IIntegrationService Integration { get; set; }

        /// <summary>
        /// What the host does when the plugin asks to be stopped.
        /// </summary>
        public static Action ShutdownHandler { get; set; }

        public static void Shutdown()
        {
            ShutdownHandler?.Invoke();
        }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    /// <summary>
    /// The context of the operation in which the front calls a register.
    /// </summary>
    public interface IOperationDataContext
    {
    }

    public interface IOperationService
    {
        /// <summary>
        /// Subject to the front's licence check; throws LicenseRestrictionException when the
        /// plugin's module is not licensed.
        /// </summary>
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);

        ICredentials AuthenticateByPin(string pin);
        ICredentials GetDefaultCredentials();

        IUser GetCurrentUser();
        IEnumerable<IUser> GetUsers(bool includeDeleted = false);
        IUser TryGetUserById(Guid id);
        UserFullName GetUserFullName(IUser user);

        IOrder TryGetOrderById(Guid orderId);
        IPastOrder GetPastOrder(Guid orderId);
        void AddOrderExternalData(string key, ExternalDataItem value, IOrder order, ICredentials credentials);

        IProduct TryGetProductById(Guid productId);

        IRestaurant GetHostRestaurant();
        IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);

        void AddWarningMessage(string message, string source, TimeSpan showTime);
        void AddErrorMessage(string message, string source, TimeSpan showTime);
    }
}
