/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api.Devices): the factory a plugin registers
 * and the register the front creates through it, with the calls the front makes on a register.
 */
using System;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Devices
{
    public interface ICashRegisterFactory
    {
        string FactoryCode { get; }
        string Description { get; }
        string CodeName { get; }
        DeviceSettings DefaultDeviceSettings { get; }

        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    public interface ICashRegister
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        bool IsPrimary { get; }

        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
        DeviceInfo GetDeviceInfo();

        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        void DoFfd10Correction(Ffd10CorrectionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager);

        CashRegisterResult GetCashRegisterData();
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();

        void OpenDrawer(IUser cashier, IViewManager viewManager);
        bool IsDrawerOpened();

        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager);

        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
    }

    public interface IFfdCashRegister : ICashRegister
    {
        CashRegisterResult DoFfd11Correction(Ffd11CorrectionTask task, IUser cashier, IViewManager viewManager);
        CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task, IUser cashier);
        FiscalTagsResult GetDocumentFiscalTags(GetFiscalTagsTask task, IUser cashier);
    }
}
