/*
 * Registers the Spark130 cash register factory with the front API when the plugin is created and
 * releases that registration when it is disposed. The constructor prepares SQLite support and the
 * orders database first, then pushes the registration handle onto a stack; Dispose pops and
 * disposes each handle in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Devices;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    [PluginLicenseModuleId(21032101)]
    public sealed class SparkPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();

        public SparkPlugin()
        {
            var cashRegisterFactory = new Spark130CashRegisterFactory();
            SqliteSupport.SqliteInitializer.Initialize();
            FFD12.Plugin.OrdersStorage.SparkOrders.CreateDB();
            try
            {
                _subscriptions.Push(PluginContext.Operations.RegisterCashRegisterFactory(cashRegisterFactory));
            }
            catch (LicenseRestrictionException le)
            {
                // A refused registration logs a warning and shuts the plugin down; nothing was
                // pushed, so Dispose later only logs, and the return skips the success message.
                PluginContext.Log.Warn(le.Message);
                PluginContext.Shutdown();
                return;
            }
            catch (PaymentSystemRegistrationException pe)
            {
                PluginContext.Log.WarnFormat($"Register factory: '{cashRegisterFactory.CodeName}' wasn't registered. Reason: {pe.Message}");
                PluginContext.Shutdown();
                return;
            }

            PluginContext.Log.InfoFormat($"Register factory: '{cashRegisterFactory.CodeName}' was successfully registered on server.");
        }

        public void Dispose()
        {
            if (_subscriptions != null)
            {
                while (_subscriptions.Any())
                {
                    _subscriptions.Pop().Dispose();
                }
            }

            PluginContext.Log.Info("SparkPlugin stopped");
        }
    }
}
