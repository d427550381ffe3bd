/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api.Data.Device.Results and
 * Resto.Front.Api.Extensions): what a register answers to the front, as plain data.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
        public bool Success { get; set; } = true;
        public string Message { get; set; }
    }

    public class CashRegisterResult : PostResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? session, string serialNumber,
            string documentNumber, int? salesCount, string message, string registerDateTime,
            string shiftSaleCountForReport, string fiscalStorageNumber, bool needChangeRoll)
        {
            CashSum = cashSum;
            TotalIncomeSum = totalIncomeSum;
            Session = session;
            SerialNumber = serialNumber;
            DocumentNumber = documentNumber;
            SalesCount = salesCount;
            Message = message;
            RegisterDateTime = registerDateTime;
            ShiftSaleCountForReport = shiftSaleCountForReport;
            FiscalStorageNumber = fiscalStorageNumber;
            NeedChangeRoll = needChangeRoll;
        }

        /// <summary>Expected cash in the drawer.</summary>
        public decimal? CashSum { get; }
        /// <summary>Revenue of the shift.</summary>
        public decimal? TotalIncomeSum { get; }
        public int? Session { get; }
        public string SerialNumber { get; }
        public string DocumentNumber { get; }
        public int? SalesCount { get; }
        public string RegisterDateTime { get; }
        public string ShiftSaleCountForReport { get; }
        public string FiscalStorageNumber { get; }
        public bool NeedChangeRoll { get; }
        public string DocumentSign { get; set; }
    }

    public class CashRegisterStatus
    {
        public int? SessionStatus { get; set; }
        public int? SessionNumber { get; set; }
        public DateTime? RegisterDateTime { get; set; }
        public int? ErrorCode { get; set; }
        public int? FnResponseCode { get; set; }
        public string SerialNumber { get; set; }
        public string RegistrationNumber { get; set; }
        public string OfdOrgName { get; set; }
        public string OfdSalesAddress { get; set; }
        public string OfdTaxpayerIdNumber { get; set; }
        public int? OfdBufferedDocuments { get; set; }
        public bool? IsOfdConnected { get; set; }
        public bool? FiscalStorage { get; set; }
        public int? OfdDocumentNumber { get; set; }
        public double? CashPaymentSum { get; set; }
        public double? NonCashPaymentsSum { get; set; }
        public int? SalesCount { get; set; }
        public double? SalesSum { get; set; }
        public int? RefundsCount { get; set; }
        public double? RefundsSum { get; set; }
        public double? SalesSumTotal { get; set; }
        public double? CancelSum { get; set; }
        public int? CancelCount { get; set; }
    }

    public class SupportedCommand
    {
        public SupportedCommand(string code, string description)
        {
            Code = code;
            Description = description;
        }

        public string Code { get; }
        public string Description { get; }
    }

    public class QueryInfoResult
    {
        public QueryInfoResult(List<SupportedCommand> supportedCommands, bool canPrintDocuments)
        {
            SupportedCommands = supportedCommands;
            CanPrintDocuments = canPrintDocuments;
        }

        public List<SupportedCommand> SupportedCommands { get; }
        public bool CanPrintDocuments { get; }
    }

    public class DirectIoResult
    {
        public XElement Document { get; set; }
        public Dictionary<string, string> ResultData { get; set; }
    }

    public class CheckFfd12MarkingResult
    {
        public int? LocalValidateResult { get; set; }
        public int? OnlineValidateResult { get; set; }
        public int? ItemProcessCode { get; set; }
        public int? MarkingCodeType { get; set; }
        public int? MarkingParseResult { get; set; }
        public int? ItemStatusCode { get; set; }
        public bool IsOnlineValidationError { get; set; }
        public string OnlineValidationErrorDescription { get; set; }
    }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public bool CanPrintImage { get; set; }
        public bool CanPrintLogo { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool SupportsPayInAfterSessionClose { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool IsRegisterStatusSupported { get; set; }
    }

    public class FiscalTagsResult
    {
    }

    public class BeforeDoChequeActionResult
    {
    }

    public class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string taxId, bool isTaxable, bool isCalculated, decimal taxPercent, string name)
        {
            TaxId = taxId;
            IsTaxable = isTaxable;
            IsCalculated = isCalculated;
            TaxPercent = taxPercent;
            Name = name;
        }

        public string TaxId { get; }
        public bool IsTaxable { get; }
        public bool IsCalculated { get; }
        public decimal TaxPercent { get; }
        public string Name { get; }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>
    /// What the front adds to a receipt before it is printed.
    /// </summary>
    public class CashRegisterChequeExtensions
    {
    }
}
