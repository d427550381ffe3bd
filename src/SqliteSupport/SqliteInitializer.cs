/*
 * Registers the System.Data.SQLite ADO.NET provider so DbProviderFactories can resolve it by
 * invariant name, and adjusts storage paths for a 32-bit process on 64-bit Windows. Initialize
 * tries three routes in order: an existing registration, DbProviderFactories.RegisterFactory found
 * by reflection, and finally editing the in-memory system.data configuration table, stopping at
 * the first that succeeds. EnsureStoragePath swaps a System32 segment for SysWOW64 and creates
 * each missing directory level. Both methods are static, share no state and report only through
 * PluginContext.Log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data.SQLite;
using Resto.Front.Api;



namespace SqliteSupport
{
    internal static class SqliteInitializer
    {
        public static void Initialize()
        {
            try
            {
                // Проверяем, зарегистрирован ли уже провайдер
                try
                {
                    // When the invariant name is unknown, GetFactory throws rather than returning
                    // null, so the empty catch below is the usual route to registration.
                    var factory = DbProviderFactories.GetFactory("System.Data.SQLite");
                    if (factory != null)
                    {
                        PluginContext.Log.Info("System.Data.SQLite ADO.NET provider already registered");
                        return;
                    }
                }
                catch
                {
                    // Провайдер ещё не зарегистрирован — продолжаем.
                }

                // Пытаемся использовать DbProviderFactories.RegisterFactory, если он есть
                var registerMethod = typeof(DbProviderFactories).GetMethod(
                    "RegisterFactory", new Type[] { typeof(string), typeof(DbProviderFactory) });

                // Looked up by reflection because the runtime may not define RegisterFactory; in
                // that case GetMethod returns null and the configuration route is used.
                if (registerMethod != null)
                {
                    registerMethod.Invoke(null, new object[] {
                        "System.Data.SQLite", SQLiteFactory.Instance });
                    PluginContext.Log.Info(
                        "System.Data.SQLite ADO.NET provider registered via DbProviderFactories.RegisterFactory");
                    return;
                }

                // Иначе — обновляем конфигурацию system.data
                try
                {
                    const string providerName = "SQLite Data Provider";
                    const string providerDescription = ".NET Framework Data Provider for SQLite";
                    const string providerTypeName = "System.Data.SQLite.SQLiteFactory, System.Data.SQLite";

                    // The system.data section is exposed as a DataSet whose first table holds the
                    // provider rows: name, description, invariant name and type name, in the
                    // column order used by the Add call below.
                    var dataSet = ConfigurationManager.GetSection("system.data") as DataSet;
                    if (dataSet != null && dataSet.Tables.Count > 0)
                    {
                        var table = dataSet.Tables[0];
                        // Удаляем существующую запись (чтобы обновить версию)
                        foreach (DataRow row in table.Rows)
                        {
                            // Only the first matching row is removed, and the break is needed
                            // because removing from the Rows collection while enumerating it with
                            // foreach would throw.
                            if ((row["InvariantName"] as string) == "System.Data.SQLite")
                            {
                                table.Rows.Remove(row);
                                break;
                            }
                        }
                        // Добавляем новую запись
                        table.Rows.Add(new object[] {
                            providerName,
                            providerDescription,
                            "System.Data.SQLite",
                            providerTypeName});
                    }

                    PluginContext.Log.Info(
                        "System.Data.SQLite ADO.NET provider connected via configuration update");
                }
                catch (ConstraintException)
                {
                    // Нормально — запись уже существует в конфигурации
                    PluginContext.Log.Info(
                        "System.Data.SQLite ADO.NET provider - configuration entry already present");
                }
            }
            catch (Exception e)
            {
                // Every failure is caught and logged at Info level, so Initialize does not throw
                // to its caller.
                PluginContext.Log.Info(
                    "System.Data.SQLite ADO.NET provider registration failed: " + e.Message);
            }
        }

        /// <summary>
        /// Подготовка пути storage для IIKO 64-bit: подставляет SysWOW64
        /// и создаёт необходимые директории.
        /// </summary>
        public static string EnsureStoragePath(string storagePath)
        {
            // Only a 32-bit process on 64-bit Windows is handled, since that is where System32 is
            // redirected to SysWOW64; any other combination returns the path unchanged.
            if (!Environment.Is64BitOperatingSystem || Environment.Is64BitProcess)
                return storagePath;

            var pathParts = storagePath.Split(Path.DirectorySeparatorChar)
                .Select(s => s.ToLower() != "system32" ? s : "SysWOW64")
                .ToArray();

            // The comparison ignores case, so "system32" or "System32" both become "SysWOW64";
            // with no such segment the path is returned untouched and nothing is created.
            if (!pathParts.Contains("SysWOW64"))
                return storagePath;

            var probablePath = string.Empty;
            var first = true;
            foreach (var pathPart in pathParts)
            {
                // The first part is a bare drive such as "C:", so a separator is inserted at index
                // 2 to make it rooted. Example: "C:\Windows\System32\cfg" creates "C:\",
                // "C:\Windows", "C:\Windows\SysWOW64", then "C:\Windows\SysWOW64\cfg" if missing.
                probablePath = Path.Combine(probablePath, first ? pathPart.Insert(2, Path.DirectorySeparatorChar.ToString()) : pathPart);
                if (first)
                    first = false;

                if (!Directory.Exists(probablePath))
                {
                    PluginContext.Log.InfoFormat("Creating '{0}'", probablePath);
                    Directory.CreateDirectory(probablePath);
                }
            }

            // The returned path keeps the original parts, with only the System32 segment replaced.
            return String.Join(Path.DirectorySeparatorChar.ToString(), pathParts);
        }
    }
}
