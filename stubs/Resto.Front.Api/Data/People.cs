/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api.Data.Security, .Users, .Assortment,
 * .Organization, .Orders, .Common): the users, products, points of sale and orders the plugin
 * reads from the front.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string TaxpayerId { get; }
        IReadOnlyDictionary<string, string> PublicExternalData { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Users
{
    public class UserFullName
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IMeasuringUnit
    {
        string Name { get; }
        string Code { get; }
    }

    public interface IProduct
    {
        string Name { get; }
        IMeasuringUnit MeasuringUnit { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string DepartmentCode { get; }
    }

    public interface IPointOfSale
    {
        ICashRegisterInfo CashRegister { get; }
    }

    public interface ICafeSession
    {
        IUser ResponsibleManager { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        int Number { get; }
        string OriginName { get; }
        IUser Cashier { get; }
    }

    public interface IPastOrder
    {
        Guid OrderId { get; }
        int Number { get; }
        string OriginName { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    /// <summary>
    /// A value a plugin attaches to an order; a public one is shown to other plugins.
    /// </summary>
    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }
        public bool IsPublic { get; }
    }
}
