/*
 * Stand-in for the front: what the front gives a loaded plugin (a console log, the data folder,
 * the operation service over the users, points of sale, products and orders of the input, the
 * dialogs), and what it records of the plugin's calls. The front's licence check always refuses
 * this plugin's module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Users;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class ConsoleLog : ILog
    {
        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception.Message);

        /// <summary>Every line written, as "LEVEL message".</summary>
        public List<string> Lines { get; } = new List<string>();

        private void Write(string level, string message)
        {
            Lines.Add(level + " " + message);
            Console.WriteLine($"[{level}] {message}");
        }
    }

    public class Integration : IIntegrationService
    {
        private readonly string dataFolder;

        public Integration(string dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        public string GetDataStorageDirectoryPath() => dataFolder;
    }

    public class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string TaxpayerId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Pin { get; set; }
        public Dictionary<string, string> PublicExternalData { get; set; } = new Dictionary<string, string>();
        IReadOnlyDictionary<string, string> IUser.PublicExternalData => PublicExternalData;
    }

    public class Credentials : ICredentials
    {
        public Credentials(IUser user)
        {
            User = user;
        }

        public IUser User { get; }
    }

    public class MeasuringUnit : IMeasuringUnit
    {
        public string Name { get; set; }
        public string Code { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public MeasuringUnit MeasuringUnit { get; set; }
        IMeasuringUnit IProduct.MeasuringUnit => MeasuringUnit;
    }

    public class Order : IOrder, IPastOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string OriginName { get; set; }
        public Guid? CashierId { get; set; }
        /// <summary>A past order is no longer open in the front; only its archive answers.</summary>
        public bool Past { get; set; }
        internal IUser CashierUser { get; set; }
        IUser IOrder.Cashier => CashierUser;
        Guid IPastOrder.OrderId => Id;
    }

    public class CashRegisterInfo : ICashRegisterInfo
    {
        public int Number { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public int CashRegisterNumber { get; set; }
        ICashRegisterInfo IPointOfSale.CashRegister => new CashRegisterInfo { Number = CashRegisterNumber };
    }

    public class Restaurant : IRestaurant
    {
        public string DepartmentCode { get; set; }
    }

    /// <summary>
    /// The front's data as the input gives it.
    /// </summary>
    public class FrontData
    {
        public List<User> Users { get; set; } = new List<User>();
        public Guid? CurrentUser { get; set; }
        public List<PointOfSale> PointsOfSale { get; set; } = new List<PointOfSale>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public Restaurant Restaurant { get; set; } = new Restaurant();
    }

    public class OperationService : IOperationService
    {
        private readonly FrontData data;

        public OperationService(FrontData data)
        {
            this.data = data;
            foreach (var order in data.Orders)
            {
                order.CashierUser = data.Users.FirstOrDefault(u => u.Id == order.CashierId);
            }
        }

        /// <summary>What the plugin attached to orders, as "number: key = value".</summary>
        public List<string> ExternalData { get; } = new List<string>();

        /// <summary>Warnings and errors the plugin showed, as "source: text".</summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// This always throws a licence error, so no factory is ever registered and nothing is
        /// returned. The front's own operation service registers the factory and returns a handle
        /// that unregisters it when disposed.
        /// </summary>
        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            throw new LicenseRestrictionException($"Нет лицензии на модуль плагина: '{factory.CodeName}' не зарегистрирована.");
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = data.Users.FirstOrDefault(u => u.Pin != null && u.Pin == pin);
            if (user == null)
            {
                throw new AuthenticationException("Неверный PIN");
            }

            return new Credentials(user);
        }

        public ICredentials GetDefaultCredentials() => new Credentials(GetCurrentUser());

        public IUser GetCurrentUser() => data.Users.FirstOrDefault(u => u.Id == data.CurrentUser);

        /// <summary>
        /// includeDeleted is ignored, and every user of the input is returned. The front's service
        /// leaves deleted users out unless includeDeleted is true.
        /// </summary>
        public IEnumerable<IUser> GetUsers(bool includeDeleted = false) => data.Users;

        public IUser TryGetUserById(Guid id) => data.Users.FirstOrDefault(u => u.Id == id);

        public UserFullName GetUserFullName(IUser user)
        {
            var known = data.Users.First(u => u.Id == user.Id);
            return new UserFullName { FirstName = known.FirstName, LastName = known.LastName };
        }

        public IOrder TryGetOrderById(Guid orderId) => data.Orders.FirstOrDefault(o => o.Id == orderId && !o.Past);

        public IPastOrder GetPastOrder(Guid orderId) => data.Orders.FirstOrDefault(o => o.Id == orderId && o.Past);

        /// <summary>
        /// The entry is only recorded and printed. The order itself is not changed, and the
        /// credentials and the item's IsPublic flag are ignored. The front stores the value on the
        /// order under the key.
        /// </summary>
        public void AddOrderExternalData(string key, ExternalDataItem value, IOrder order, ICredentials credentials)
        {
            var entry = $"{order?.Number}: {key} = {value.Value}";
            ExternalData.Add(entry);
            Console.WriteLine("[FRONT] order " + entry);
        }

        public IProduct TryGetProductById(Guid productId) => data.Products.FirstOrDefault(p => p.Id == productId);

        public IRestaurant GetHostRestaurant() => data.Restaurant;

        public IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale() => data.PointsOfSale;

        /// <summary>The input opens no cafe sessions.</summary>
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) => null;

        /// <summary>
        /// showTime is ignored here and in AddErrorMessage. Each message is only recorded and
        /// printed, whereas the front shows it on screen for that time.
        /// </summary>
        public void AddWarningMessage(string message, string source, TimeSpan showTime) => AddMessage("warning", message, source);

        public void AddErrorMessage(string message, string source, TimeSpan showTime) => AddMessage("error", message, source);

        private void AddMessage(string kind, string message, string source)
        {
            Messages.Add($"{source}: {message}");
            Console.WriteLine($"[FRONT] {kind} from {source}: {message}");
        }
    }

    /// <summary>
    /// Shows each popup on the console and answers it from the given answers in turn; with none
    /// left it answers no.
    /// </summary>
    public class ViewManager : IViewManager
    {
        private readonly Queue<bool> answers;

        public ViewManager(IEnumerable<bool> answers)
        {
            this.answers = new Queue<bool>(answers ?? Enumerable.Empty<bool>());
        }

        public List<string> Shown { get; } = new List<string>();

        /// <summary>
        /// The button texts are ignored, and nothing waits for a user. The front shows a dialog
        /// with these two buttons and returns the user's choice.
        /// </summary>
        public bool ShowYesNoPopup(string title, string message, string yesButtonText, string noButtonText)
        {
            var answer = answers.Count > 0 && answers.Dequeue();
            Shown.Add(message);
            Console.WriteLine($"[FRONT] popup '{title}': {message} -> {(answer ? "yes" : "no")}");
            return answer;
        }
    }
}
