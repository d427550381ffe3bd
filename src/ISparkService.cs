/*
 * Declares the register operations a service exposes: date and time, shift, fiscal storage and
 * document status, registration and print parameters, the cash drawer, receipts and corrections,
 * text and barcodes, marking code checks and the version. Most calls take either no input or a
 * single command object from SparkCommands. Each returns its own result type from there. Port and
 * the three integer code properties sit alongside these calls.
 */
using System;

using Enums = Resto.Front.Api.Spark130.FFD12.Plugin.Enums;
using SC = Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    public interface ISparkService
    {
        int Port { get; }

        int LastRc { get; }

        int LastKktrc { get; }

        int LastFnrc { get; }

        void Initialize();

        SC.GetDtResult GetDt();

        /// <summary>
        /// The value is passed as a string, not a System.DateTime, so its format is left to the
        /// implementation.
        /// </summary>
        SC.SetDtResult SetDt(string dateTime);

        SC.GetShStatResult GetShStat(uint mod, uint print);

        SC.GetFNStatResult GetFNStat(uint mod);

        SC.GetDocStatResult GetDocStat();

        SC.RParamRegResult RParamReg();

        SC.RParamCheckResult RParamCheck();

        SC.RParamPrintResult RParamPrint();

        SC.RParamTaxesResult RParamTaxes();

        SC.RParamCashierResult RParamCashier();

        SC.OpenCdrwResult OpenCdrw();

        SC.CntrlCdrwResult CntrlCdrw();

        /// <summary>
        /// taxpayerId defaults to null, so callers may pass only the cashier name.
        /// </summary>
        SC.SetCashierResult SetCashier(string name, string taxpayerId = null);

        SC.SetupResult Setup(Enums.RoundingType roundingType);

        SC.OpenShiftResult OpenShift(bool printReport);

        SC.CloseShiftResult CloseShift(bool printReport);

        SC.SChResult SCh(SC.SChCommand command);

        SC.OChResult OCh();

        SC.EChResult ECh(SC.EChCommand command);

        SC.CChResult CCh();

        SC.FChResult FCh();

        /// <summary>
        /// style is optional, so a call with just the text uses the default style string.
        /// </summary>
        SC.AddTXTResult AddTXT(string str, string style = "000000");

        SC.AddItemResult AddItem(SC.AddItemCommand command);

        SC.AddDRResult AddDR(SC.AddDRCommand command);

        SC.CancelFDResult CancelFD();

        SC.CutResult Cut();

        SC.GetFDSizeResult GetFDSize();

        SC.TotalResult Total();

        SC.CRepResult CRep(bool printReport);

        /// <summary>
        /// printProps defaults to 0 when omitted.
        /// </summary>
        SC.SNonFDResult SNonFD(uint printProps = 0);

        SC.ENonFDResult ENonFD();

        SC.SCorBResult SCorB(SC.SCorBCommand command);

        SC.ECorBResult ECorB(SC.ECorBCommand command);

        SC.GetPrnStResult GetPrnSt();

        SC.PrintResult Print();

        SC.GetOFDStResult GetOFDSt();

        /// <summary>
        /// EAN-13 and QR calls share AddBCResult, so callers read both outcomes through one type.
        /// </summary>
        SC.AddBCResult AddEAN13(string value, uint codeHeight);

        SC.AddBCResult AddQR(string value, uint codeHeight, uint lineWidth, uint align, string text);

        SC.GetFNStResult GetFNSt();

        SC.GetFDocFullResult GetFDocFull(uint fd);

        SC.GetTestReqKMResult GetTestReqKM(SC.GetTestReqKMCommand command);

        SC.TestMarkResult TestMark(SC.TestMarkCommand command);

        SC.WrTestMarkResult WrTestMark(SC.WrTestMarkCommand command);

        SC.TestMarkFNResult TestMarkFN(string p2000);

        SC.AddItemMarkResult AddItemMark(SC.AddItemMarkCommand command);

        SC.SaveItemMarkResult SaveItemMark(SC.SaveItemMarkCommand command);

        SC.AddItemMarkAResult AddItemMarkA(SC.AddItemMarkACommand command);

        SC.GetVerKKTResult GetVerKKT();
    }
}
