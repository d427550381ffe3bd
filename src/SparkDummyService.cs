/*
 * Stands in for the Spark fiscal register behind ISparkService without talking to any device.
 * Every command method follows one pattern: it writes an info log line naming itself through
 * LogInfo and returns a newly constructed result object, ignoring its arguments. No state changes
 * between calls, so commands can be issued in any order and each call of a method gives the same
 * kind of empty result; the return-code properties stay at zero.
 */
using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Spark130.FFD12.Plugin.Enums;
using Resto.Front.Api.Spark130.FFD12.Plugin.SparkCommands;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    public class SparkDummyService : ISparkService
    {
        /// <summary>
        /// Keeps the port so Port reports exactly what the caller passed; no connection is opened
        /// and no request is made here.
        /// </summary>
        public SparkDummyService(int port, IProvider provider) {
            Port = port;
        }

        public int Port { get; }

        /// <summary>
        /// Getter-only with no assignment anywhere in the class, so LastRc, LastKktrc and LastFnrc
        /// always read 0.
        /// </summary>
        public int LastRc { get; }

        public int LastKktrc { get; }

        public int LastFnrc { get; }

        /// <summary>
        /// Unlike the command methods, Initialize writes no log line and prepares nothing, so
        /// calling it before, after or instead of other methods changes nothing.
        /// </summary>
        public void Initialize() {
        }

        /// <summary>
        /// This and each command below build a new result per call; its contents are whatever the
        /// result type's parameterless constructor sets, never data read from a register.
        /// </summary>
        public GetDtResult GetDt() {
            LogInfo();
            return new GetDtResult();
        }

        public SetDtResult SetDt(string dateTime) {
            LogInfo();
            return new SetDtResult();
        }

        public GetShStatResult GetShStat(uint mod, uint print) {
            LogInfo();
            return new GetShStatResult();
        }

        public GetFNStatResult GetFNStat(uint mod) {
            LogInfo();
            return new GetFNStatResult();
        }

        public GetDocStatResult GetDocStat() {
            LogInfo();
            return new GetDocStatResult();
        }

        public RParamRegResult RParamReg() {
            LogInfo();
            return new RParamRegResult();
        }

        public RParamCheckResult RParamCheck() {
            LogInfo();
            return new RParamCheckResult();
        }

        public RParamPrintResult RParamPrint() {
            LogInfo();
            return new RParamPrintResult();
        }

        public RParamCashierResult RParamCashier() {
            LogInfo();
            return new RParamCashierResult();
        }

        public RParamTaxesResult RParamTaxes() {
            LogInfo();
            return new RParamTaxesResult();
        }

        public OpenCdrwResult OpenCdrw() {
            LogInfo();
            return new OpenCdrwResult();
        }

        public CntrlCdrwResult CntrlCdrw() {
            LogInfo();
            return new CntrlCdrwResult();
        }

        /// <summary>
        /// Neither the name nor the optional taxpayerId is checked or kept, so a null or empty name
        /// still yields a new SetCashierResult.
        /// </summary>
        public SetCashierResult SetCashier(string name, string taxpayerId = null) {
            LogInfo();
            return new SetCashierResult();
        }

        public SetupResult Setup(RoundingType roundingType) {
            LogInfo();
            return new SetupResult();
        }

        public OpenShiftResult OpenShift(bool printReport) {
            LogInfo();
            return new OpenShiftResult();
        }

        public CloseShiftResult CloseShift(bool printReport) {
            LogInfo();
            return new CloseShiftResult();
        }

        public SChResult SCh(SChCommand command) {
            LogInfo();
            return new SChResult();
        }

        public OChResult OCh() {
            LogInfo();
            return new OChResult();
        }

        public EChResult ECh(EChCommand command) {
            LogInfo();
            return new EChResult();
        }

        public CChResult CCh() {
            LogInfo();
            return new CChResult();
        }

        public FChResult FCh() {
            LogInfo();
            return new FChResult();
        }

        /// <summary>
        /// The text and the style string (default "0000") are not validated, so any length or a
        /// null value still returns a result.
        /// </summary>
        public AddTXTResult AddTXT(string str, string style = "0000") {
            LogInfo();
            return new AddTXTResult();
        }

        public AddItemResult AddItem(AddItemCommand command) {
            LogInfo();
            return new AddItemResult();
        }

        public AddDRResult AddDR(AddDRCommand command) {
            LogInfo();
            return new AddDRResult();
        }

        public CancelFDResult CancelFD() {
            LogInfo();
            return new CancelFDResult();
        }

        public CutResult Cut() {
            LogInfo();
            return new CutResult();
        }

        public GetFDSizeResult GetFDSize() {
            LogInfo();
            return new GetFDSizeResult();
        }

        public TotalResult Total() {
            LogInfo();
            return new TotalResult();
        }

        public CRepResult CRep(bool printReport) {
            LogInfo();
            return new CRepResult();
        }

        public SNonFDResult SNonFD(uint printProps = 0) {
            LogInfo();
            return new SNonFDResult();
        }

        public ENonFDResult ENonFD() {
            LogInfo();
            return new ENonFDResult();
        }

        public SCorBResult SCorB(SCorBCommand command) {
            LogInfo();
            return new SCorBResult();
        }

        public ECorBResult ECorB(ECorBCommand command) {
            LogInfo();
            return new ECorBResult();
        }

        public GetPrnStResult GetPrnSt() {
            LogInfo();
            return new GetPrnStResult();
        }

        public PrintResult Print() {
            LogInfo();
            return new PrintResult();
        }

        public GetOFDStResult GetOFDSt() {
            LogInfo();
            return new GetOFDStResult();
        }

        /// <summary>
        /// AddEAN13 and AddQR share the AddBCResult type; only the logged method name tells the two
        /// calls apart.
        /// </summary>
        public AddBCResult AddEAN13(string value, uint codeHeight) {
            LogInfo();
            return new AddBCResult();
        }

        public AddBCResult AddQR(string value, uint codeHeight, uint lineWidth, uint align, string text) {
            LogInfo();
            return new AddBCResult();
        }

        public GetFNStResult GetFNSt() {
            LogInfo();
            return new GetFNStResult();
        }

        public GetFDocFullResult GetFDocFull(uint fd) {
            LogInfo();
            return new GetFDocFullResult();
        }

        public GetTestReqKMResult GetTestReqKM(GetTestReqKMCommand command) {
            LogInfo();
            return new GetTestReqKMResult();
        }

        public TestMarkResult TestMark(TestMarkCommand command) {
            LogInfo();
            return new TestMarkResult();
        }

        public WrTestMarkResult WrTestMark(WrTestMarkCommand command) {
            LogInfo();
            return new WrTestMarkResult();
        }

        /// <summary>
        /// Marking-code checks here, like TestMark and WrTestMark, perform no validation, so every
        /// code passed in gets the same freshly built result.
        /// </summary>
        public TestMarkFNResult TestMarkFN(string p2000) {
            LogInfo();
            return new TestMarkFNResult();
        }

        public AddItemMarkResult AddItemMark(AddItemMarkCommand command) {
            LogInfo();
            return new AddItemMarkResult();
        }

        public SaveItemMarkResult SaveItemMark(SaveItemMarkCommand command) {
            LogInfo();
            return new SaveItemMarkResult();
        }

        public AddItemMarkAResult AddItemMarkA(AddItemMarkACommand command) {
            LogInfo();
            return new AddItemMarkAResult();
        }

        /// <summary>
        /// Version fields read from this result are constructor defaults as well.
        /// </summary>
        public GetVerKKTResult GetVerKKT() {
            LogInfo();
            return new GetVerKKTResult();
        }

        /// <summary>
        /// CallerMemberName fills methodName with the calling member's name, so a call to GetDt
        /// logs "SparkDummyService: GetDt"; passing a name explicitly would override it.
        /// </summary>
        private void LogInfo([CallerMemberName]string methodName = null) {
            PluginContext.Log.Info($"{nameof(SparkDummyService)}: {methodName}");
        }
    }
}
