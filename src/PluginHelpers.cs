// ============== Spark130 FFD12 Plugin: Вспомогательные методы ==============
// Общие методы для плагина: логирование.
// Методы расширения (extension methods) позволяют вызывать их как методы объектов.

using System.Runtime.CompilerServices;
using System.Diagnostics;
using Newtonsoft.Json;
using System.IO;
using Resto.Front.Api.Spark130.FFD12.Plugin.OrdersStorage;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    /// <summary>
    /// Extension methods on ILog; both Debug overloads prefix their text with "(DEBUG)" and write
    /// through log.Info.
    /// </summary>
    internal static class PluginHelpers
    {
        public static SparkOrders SparkContext;

        public static bool DebugMode { get; set; } = false; 
        /// <summary>
        /// Reference loops are skipped during serialization, so an object graph that points back to
        /// itself does not throw.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };


        /// <summary>
        /// This overload writes regardless of DebugMode. The caller attributes fill memberName with
        /// the calling member's name and filename with its full path, of which only the file name
        /// is printed.
        /// </summary>
        public static void Debug(this ILog log, object data, int logLevel = 2, [CallerMemberName] string memberName = "", [CallerLineNumber] long lineNumber = 0, [CallerFilePath] string filename = "")
        {
            var message = JsonConvert.SerializeObject(data, jsonSerializerSettings);
            log.Info($"(DEBUG) {memberName} (file:{Path.GetFileName(filename)} , line {lineNumber}) :: {message}");
        }

        /// <summary>
        /// Простой лог для процессов.
        /// В случае включенного debug, лог будет записываться
        /// </summary>
        public static void Debug(this ILog log, string text)
        {
            // Text is written only when DebugMode is true, and it starts false.
            if (DebugMode)
                log.Info($"(DEBUG) {text}" );
        }

        // Версия для хранения в базе данных
        public static string VersionDB = "001";



    }
}
