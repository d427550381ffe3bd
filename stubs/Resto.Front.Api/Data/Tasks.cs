/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api.Data.Device.Tasks and .Data.Print): the
 * tasks the front hands to a register, as plain data.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Print;

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public enum ChequeTransferType
    {
        Nal,
        Ethda,
        Cred,
        IntdCred,
        Namb,
        Sber,
        Avans
    }

    /// <summary>
    /// The reason of a correction (tag 1173): made by the seller itself, or on the tax
    /// authority's order.
    /// </summary>
    public enum CorrectionReason
    {
        Independent = 0,
        DueToDetectionOfossBySptin = 1
    }

    public enum CashRegisterStatusField
    {
        CashRegisterErrorCode = 0,
        CashRegisterDateTime = 1,
        Ffd105OfdExchangeStatus = 2,
        SessionStatus = 3,
        FiscalStorage = 6,
        FnResponseCode = 9,
        OfdBufferedDocumentsCount = 10,
        Ffd105LastDocumentNumber = 11,
        OfdName = 14,
        OfdSiteUrl = 15,
        OfdInn = 18,
        CurrentKktZNumber = 20,
        CollectReportEndDate = 21,
        PreviousSessionDocsCountAndSumTotal = 22,
        ModelExecution = 23,
        TotalCashRegisterSumCash = 24,
        CashRegContainsCashSum = 25,
        AnnulmentChequesSum = 26,
        AnnulmentChequesCount = 27,
        CloseSessionDateTime = 28,
        CashRegisterSumByCheque = 29,
        KktRegNumber = 30,
        NonCashPaymentTotalSum = 31
    }

    public class ChequeSaleFfd12Data
    {
        public string MarkingCode { get; set; }
        public int Unit { get; set; }
        public bool? IsFractionalAmount { get; set; }
        public int? AmountNumerator { get; set; }
        public int? AmountDenominator { get; set; }
    }

    public class ChequeSaleContractor
    {
        public string Name { get; set; }
        public string TaxpayerId { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public string TaxId { get; set; }
        public decimal? Vat { get; set; }
        public bool IsTaxable { get; set; }
        public bool IsCalculated { get; set; }
        public ChequeTransferType TransferType { get; set; }
        public string ItemCategory { get; set; }
        public string GtinCode { get; set; }
        public string CommodityCode { get; set; }
        public ChequeSaleContractor Contractor { get; set; }
        public ChequeSaleFfd12Data Ffd12 { get; set; }
    }

    public class ChequeCardPayment
    {
        public decimal Sum { get; set; }
    }

    public class CustomerDetailsInfo
    {
        public string Name { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// What a receipt and a correction receipt have in common.
    /// </summary>
    public abstract class ChequeTaskBase
    {
        public Guid OrderId { get; set; }
        public int? DocumentType { get; set; }
        public bool IsRefund { get; set; }
        public bool IsBuy { get; set; }
        public int? TaxationSystem { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public decimal CashPayment { get; set; }
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
        public decimal PrepaymentSum { get; set; }
        public decimal CreditSum { get; set; }
        public decimal ConsiderationSum { get; set; }
        public string OfdPhoneNumber { get; set; }
        public string OfdEmail { get; set; }
    }

    public class ChequeTask : ChequeTaskBase
    {
        public int OrderNumber { get; set; }
        public int TableNumber { get; set; }
        public Guid CashierId { get; set; }
        public string CashierName { get; set; }
        public string CashierTaxpayerId { get; set; }
        public bool IsCancellation { get; set; }
        public bool IsOfdElectronicChequeOnly { get; set; }
        public decimal? RoundSum { get; set; }
        public decimal ResultSum { get; set; }
        public string SettlementAddress { get; set; }
        public string SettlementPlace { get; set; }
        public CustomerDetailsInfo CustomerDetailsInfo { get; set; }
        public Document TextBeforeCheque { get; set; } = new Document { Markup = new XElement("doc") };
        public Document TextAfterCheque { get; set; } = new Document { Markup = new XElement("doc") };
    }

    public class Ffd11CorrectionTask : ChequeTaskBase
    {
        public CorrectionReason CorrectionReason { get; set; }
        public string DocumentDate { get; set; }
        public string DocumentNumber { get; set; }
        public string AdditionalChequeAttribute { get; set; }
    }

    public class Ffd10CorrectionTask
    {
    }

    public class BillTask
    {
    }

    public class OpenSessionTask
    {
    }

    public class XReportTask
    {
    }

    public class ZReportTask
    {
        public bool PrintCashRegisterTape { get; set; }
    }

    public class PayInTask
    {
        public decimal Sum { get; set; }
    }

    public class PayOutTask
    {
        public decimal Sum { get; set; }
    }

    public class PrintTextTask
    {
        public Document Document { get; set; }
    }

    public class DirectIoTask
    {
        public string CommandCode { get; set; }
    }

    public class CustomerDisplayTextTask
    {
    }

    public class CheckFfd12MarkingTask
    {
        public ChequeSale ChequeSale { get; set; }
    }

    public class GetCashRegisterStatusTask
    {
        public List<CashRegisterStatusField> StatusFields { get; set; }
    }

    public class GetFiscalTagsTask
    {
    }

    public class CashRegisterVatData
    {
        public string TaxId { get; set; }
        public decimal TaxPercent { get; set; }
        public bool IsTaxable { get; set; }
        public bool IsCalculated { get; set; }
    }
}
