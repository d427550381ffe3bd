/*
 * Keeps cash deposits (PayIn), withdrawals (PayOut) and running totals per shift as rows of one
 * SQLite table, and answers sums per shift number. CreateDB must run first: it sets the static
 * file path, creates the file and schema when absent, and stores the shared instance from
 * GetInstance in PluginHelpers.SparkContext. Each query or update opens its own short-lived
 * SQLiteConnection to that path and runs inside ExecuteDatabaseOperation, which runs calls one at
 * a time under a lock and wraps any escaping error. BackupDb zips the file, prunes old archives
 * and calls CreateDB again. The cleanup pair finds and deletes old rows of closed shifts.
 */
using System;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Spark130.FFD12.Plugin.Common;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.OrdersStorage
{
    public class SparkOrders : DataContext
    {
        /// <summary>
        /// Used both to name archives and to parse their names back in DeleteOldBackups, so
        /// changing it makes existing archives unparseable and they are then never pruned.
        /// </summary>
        private const string OldFilesDateFormat = "dd.MM.yyyy.HH.mm.ss.f";

        private const string ZipFileExtension = ".zip";
        /// <summary>
        /// Archives older than this many days are deleted on the next backup.
        /// </summary>
        private const int DaysToSaveBackups = 14;

        /// <summary>
        /// Volatile so the unlocked first check in GetInstance sees a fully published instance.
        /// </summary>
        private static volatile SparkOrders _instance;

        /// <summary>
        /// Taken for writing by BackupDb; recursion support lets a thread that already holds it
        /// take it again.
        /// </summary>
        private readonly ReaderWriterLockSlim sync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// LINQ to SQL mapping read from attributes on Orders; shared by every instance.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// A change to PluginHelpers.VersionDB gives a new file name, and CreateDB then builds a
        /// fresh file with the current schema instead of reusing the old one.
        /// </summary>
        private static readonly string dbName = "SparkOrders_" + PluginHelpers.VersionDB + ".db";
        private static readonly object _lock = new object();

        /// <summary>
        /// DataContext constructors; GetInstance uses the IDbConnection form and falls back to the
        /// string form.
        /// </summary>
        public SparkOrders(string connection) : base(connection, mappingSource) { }
        public SparkOrders(IDbConnection connection) : base(connection, mappingSource) { }
        public SparkOrders(string connection, MappingSource mappingSource) : base(connection, mappingSource) { }
        public SparkOrders(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource) { }

        /// <summary>
        /// LINQ to SQL view of the table; the methods below use raw SQL on their own connections
        /// instead.
        /// </summary>
        public Table<Orders> Orders { get { return GetTable<Orders>(); } }

        /// <summary>
        /// Set only by CreateDB. Every connection string below is built from it, so those methods
        /// need CreateDB to have run.
        /// </summary>
        private static string DatabaseFileFullPath { get; set; }

        public static void CreateDB()
        {
            // Directory.CreateDirectory does nothing when the folder already exists, so CreateDB
            // can run again after each backup.
            string filePath = Path.Combine(SqliteSupport.SqliteInitializer.EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath()));
            Directory.CreateDirectory(filePath);
            DatabaseFileFullPath = Path.Combine(filePath, dbName);
            PluginContext.Log.Info("Database path : " + DatabaseFileFullPath);

            // Pooling reuses physical connections for the many short-lived opens below.
            // BusyTimeout is in milliseconds, so 300000 lets a locked database be waited on for
            // five minutes. FailIfMissing=False makes Open create an absent file.
            string connectionString =
                "Data Source=" + DatabaseFileFullPath + ";" +
                "Pooling=True;" +
                "Journal Mode=WAL;" +
                "BusyTimeout=300000;" +
                "FailIfMissing=False";

            try
            {
                SqliteSupport.SqliteInitializer.Initialize();

                // The schema is built only for a new file; an existing file is used as found, with
                // no check of its columns.
                if (!File.Exists(DatabaseFileFullPath))
                {
                    try
                    {
                        string directory = Path.GetDirectoryName(DatabaseFileFullPath);
                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                        {
                            conn.Open();
                            using (var pragmaCmd = conn.CreateCommand())
                            {
                                // WAL mode is stored in the database file, so later connections
                                // keep it.
                                pragmaCmd.CommandText = "PRAGMA journal_mode = WAL;";
                                pragmaCmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                // ShiftClose holds 0 or 1, and EditTimeStamp holds the integer
                                // from ToUnixTime; the cleanup queries compare that column against
                                // a cutoff.
                                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Orders (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ShiftNumber INTEGER NOT NULL,
    ShiftClose INTEGER NOT NULL DEFAULT 0,
    PayIn NUMERIC NOT NULL DEFAULT 0,
    PayOut NUMERIC NOT NULL DEFAULT 0,
    TotalPayIn NUMERIC NOT NULL DEFAULT 0,
    TotalCashFromKKT NUMERIC NOT NULL DEFAULT 0,
    EditTimeStamp INTEGER NOT NULL
);";
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                // Backs the WHERE ShiftNumber filter that every lookup uses.
                                cmd.CommandText = "CREATE INDEX IF NOT EXISTS IX_Orders_ShiftNumber ON Orders(ShiftNumber);";
                                cmd.ExecuteNonQuery();
                            }

                            conn.Close();
                        }

                        PluginContext.Log.Info("Database " + dbName + " created successful (manual SQLite).");
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error("Manual SQLite DB creation failed", ex);
                            // This exception is caught by the outer handler, which logs the
                            // failure a second time and throws a new CannotCreateEntityException
                            // with the same message.
                            throw new CannotCreateEntityException(ex.Message);
                        }
                    }
                else
                {
                    PluginContext.Log.Info("Database file already exists: " + DatabaseFileFullPath);
                    
                }

                // GetInstance builds the context only on its first call; later calls get the
                // existing object whatever string is passed.
                PluginHelpers.SparkContext = GetInstance(connectionString);

                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error creating DB", ex);
                throw new CannotCreateEntityException(ex.Message);
            }
        }

        /// <summary>
        /// Only writes a log line; no file is touched.
        /// </summary>
        public void BackupExistingDatabase()
        {
            PluginContext.Log.Info("Skip BackupExistingDatabase");
        }

        protected void BackupDb()
        {
            // The write lock is held through zipping, pruning and the CreateDB call inside
            // ZipDatabase.
            using (sync.GetWriteLock())
            {
                // There is nothing to archive when the file is absent, so pruning and re-creation
                // are skipped too.
                if (!File.Exists(DatabaseFileFullPath))
                {
                    return;
                }

                PluginContext.Log.Info("Backuping DB. Wait for saving finished..");
                ZipDatabase();
                PluginContext.Log.Info("Backuping DB finished");
            }
        }

        private void ZipDatabase()
        {
            try
            {
                // Disposes the shared context before the file is zipped. A failure here or in
                // zipping is only logged, and pruning and CreateDB still run.
                PluginHelpers.SparkContext.Dispose();
                // The archive name is the database path plus a dot, the current local time in
                // OldFilesDateFormat and .zip, which is the shape DeleteOldBackups parses.
                ZipHelper.ZipFile(
                    DatabaseFileFullPath + "." + DateTime.Now.ToString(OldFilesDateFormat) + ZipFileExtension,
                    DatabaseFileFullPath, null, false, false);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Can't copy db, DB zip error", e);
            }

            DeleteOldBackups();
            CreateDB();
        }

        private static void DeleteOldBackups()
        {
            // Looks at every .zip in the database folder. The regex keeps only names built from
            // dbName and takes the text between it and .zip as the timestamp.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(DatabaseFileFullPath), "*" + ZipFileExtension))
            {
                var match = System.Text.RegularExpressions.Regex.Match(file, dbName + @"\.(.*?)\" + ZipFileExtension);
                if (match.Success)
                {
                    DateTime backupTime;
                    // Names that do not parse in OldFilesDateFormat are left alone.
                    if (DateTime.TryParseExact(match.Groups[1].Value, OldFilesDateFormat,
                        System.Globalization.CultureInfo.CurrentUICulture, System.Globalization.DateTimeStyles.None, out backupTime))
                    {
                        // Both times are local. Example: an archive made 15 days ago has a cutoff
                        // of one day ago, which has passed, so it is deleted; one made 13 days ago
                        // is kept until a day from now.
                        if (DateTime.Now > backupTime.AddDays(DaysToSaveBackups))
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first row of the shift with a non-zero PayIn, or null when there is none.
        /// Without ORDER BY, which row comes first among several is up to SQLite. Errors, including
        /// mapping errors, are logged and turned into null, so the caller cannot tell a failure
        /// from no match.
        /// </summary>
        public Orders FindFirstPayIn(int shiftNumber)
        {
            return ExecuteDatabaseOperation(() =>
            {
                try
                {
                    using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + DatabaseFileFullPath + ";Pooling=True;Journal Mode=WAL;BusyTimeout=300000;FailIfMissing=False"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT * FROM Orders WHERE ShiftNumber = @ShiftNumber AND PayIn <> 0 LIMIT 1;";
                            cmd.Parameters.AddWithValue("@ShiftNumber", shiftNumber);
                            using (var rdr = cmd.ExecuteReader())
                            {
                                if (rdr.Read())
                                {
                                    return MapReaderToOrder(rdr);
                                }
                            }
                        }
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("FindPayIn1 failed", ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Adds up PayIn over all rows of the shift; for example, rows of 100 and 250.50 give
        /// 350.50. Only PayIn is set on the returned object, which is not a stored row. SUM over no
        /// rows is NULL, so an unknown shift gives PayIn 0; null comes back only after a logged
        /// error.
        /// </summary>
        public Orders FindPayIn(int shiftNumber)
        {

            return ExecuteDatabaseOperation(() =>
            {
                try
                {
                    string connectionString =
                        "Data Source=" + DatabaseFileFullPath + ";" +
                        "Pooling=True;" +
                        "Journal Mode=WAL;" +
                        "BusyTimeout=300000;" +
                        "FailIfMissing=False";

                    decimal payInSum = 0;
                    using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT SUM(PayIn) AS SumPayIn FROM Orders WHERE ShiftNumber = @ShiftNumber;";
                            cmd.Parameters.AddWithValue("@ShiftNumber", shiftNumber);
                            var result = cmd.ExecuteScalar();
                            if (result != DBNull.Value && result != null)
                            {
                                payInSum = Convert.ToDecimal(result);
                            }
                        }
                    }
                    return new Orders() { PayIn = payInSum };
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("Can't Find PayIn", e);
                    return null;
                }
            });
        }

        /// <summary>
        /// Same as FindPayIn, but for PayOut: a shift without rows gives PayOut 0, and only a
        /// logged error gives null.
        /// </summary>
        public Orders FindPayOut(int shiftNumber)
        {
            return ExecuteDatabaseOperation(() =>
            {
                try
                {
                    string connectionString =
                        "Data Source=" + DatabaseFileFullPath + ";" +
                        "Pooling=True;" +
                        "Journal Mode=WAL;" +
                        "BusyTimeout=300000;" +
                        "FailIfMissing=False";

                    decimal payOutSum = 0;
                    using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT SUM(PayOut) AS SumPayOut FROM Orders WHERE ShiftNumber = @ShiftNumber;";
                            cmd.Parameters.AddWithValue("@ShiftNumber", shiftNumber);
                            var result = cmd.ExecuteScalar();
                            if (result != DBNull.Value && result != null)
                            {
                                payOutSum = Convert.ToDecimal(result);
                            }
                        }
                    }
                    return new Orders() { PayOut = payOutSum };
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("Can't find PayOut", e);
                    return null;
                }
            });
        }

        /// <summary>
        /// Gets the three sums of the shift in one query. An aggregate without GROUP BY always
        /// yields exactly one row, so Read succeeds even for an unknown shift and every NULL sum
        /// stays 0. Example: rows with PayIn 500 and 0, PayOut 0 and 120, and TotalPayIn 500 and 0
        /// give PayIn 500, PayOut 120 and TotalPayIn 500.
        /// </summary>
        public Orders FindCash(int shiftNumber)
        {
            return ExecuteDatabaseOperation(() =>
            {
                try
                {
                    string connectionString =
                        "Data Source=" + DatabaseFileFullPath + ";" +
                        "Pooling=True;" +
                        "Journal Mode=WAL;" +
                        "BusyTimeout=300000;" +
                        "FailIfMissing=False";

                    decimal payOutSum = 0;
                    decimal payInSum = 0;
                    decimal totalPayInSum = 0;
                    using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT SUM(PayOut) AS SumPayOut, SUM(PayIn) AS SumPayIn, SUM(TotalPayIn) AS SumTotalPayIn FROM Orders WHERE ShiftNumber = @ShiftNumber;";
                            cmd.Parameters.AddWithValue("@ShiftNumber", shiftNumber);
                            using (var rdr = cmd.ExecuteReader())
                            {
                                if (rdr.Read())
                                {
                                    if (rdr["SumPayOut"] != DBNull.Value) payOutSum = Convert.ToDecimal(rdr["SumPayOut"]);
                                    if (rdr["SumPayIn"] != DBNull.Value) payInSum = Convert.ToDecimal(rdr["SumPayIn"]);
                                    if (rdr["SumTotalPayIn"] != DBNull.Value) totalPayInSum = Convert.ToDecimal(rdr["SumTotalPayIn"]);
                                }
                            }
                        }
                    }
                    return new Orders() { PayOut = payOutSum, PayIn = payInSum, TotalPayIn = totalPayInSum };
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("Can't Find Cash in DB", ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Overwrites, rather than adds to, the PayIn of the row whose Id matches order.Id, and
        /// stamps EditTimeStamp with the current UTC time. An Id with no row changes nothing and
        /// raises no error, so order should come from a stored row, such as the result of
        /// InsertOrder or FindFirstPayIn. The in-memory order is changed only after the UPDATE ran, so
        /// a failure leaves it as it was.
        /// </summary>
        public void UpdatePayIn(Orders order, decimal payInSum)
        {
            ExecuteDatabaseOperation(() =>
            {
                try
                {
                    string connectionString =
                        "Data Source=" + DatabaseFileFullPath + ";" +
                        "Pooling=True;" +
                        "Journal Mode=WAL;" +
                        "BusyTimeout=300000;" +
                        "FailIfMissing=False";

                    long nowUnix = DateTime.UtcNow.ToUnixTime();
                    using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE Orders SET PayIn = @PayIn, EditTimeStamp = @EditTimeStamp WHERE Id = @Id;";
                            cmd.Parameters.AddWithValue("@PayIn", payInSum);
                            cmd.Parameters.AddWithValue("@EditTimeStamp", nowUnix);
                            cmd.Parameters.AddWithValue("@Id", order.Id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // обновляем в моделе (уже локально)
                    order.PayIn = payInSum;
                    order.EditTimeStamp = nowUnix;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("UpdatePayIn failed", ex);
                    // Rethrown after logging, so ExecuteDatabaseOperation logs it again and wraps
                    // it.
                    throw;
                }
            });
        }

        /// <summary>
        /// Inserts one row and returns it as an Orders object carrying the new Id. A given
        /// editTimeStamp is stored as is; otherwise the current UTC time is used. A null
        /// totalCashFromKKT is stored and returned as 0.
        /// </summary>
        public Orders InsertOrder(int shiftNumber, bool shiftClose, decimal payIn, decimal payOut, decimal totalPayIn, decimal? totalCashFromKKT, long? editTimeStamp = null)
        {
            return ExecuteDatabaseOperation(() =>
            {
                try
                {
                    string connectionString =
                    "Data Source=" + DatabaseFileFullPath + ";" +
                    "Pooling=True;" +
                    "Journal Mode=WAL;" +
                    "BusyTimeout=300000;" +
                    "FailIfMissing=False";

                    long nowUnix = editTimeStamp ?? DateTime.UtcNow.ToUnixTime();
                    using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = @"
INSERT INTO Orders (ShiftNumber, ShiftClose, PayIn, PayOut, TotalPayIn, TotalCashFromKKT, EditTimeStamp)
VALUES (@ShiftNumber, @ShiftClose, @PayIn, @PayOut, @TotalPayIn, @TotalCashFromKKT, @EditTimeStamp);";
                            cmd.Parameters.AddWithValue("@ShiftNumber", shiftNumber);
                            cmd.Parameters.AddWithValue("@ShiftClose", shiftClose ? 1 : 0);
                            cmd.Parameters.AddWithValue("@PayIn", payIn);
                            cmd.Parameters.AddWithValue("@PayOut", payOut);
                            cmd.Parameters.AddWithValue("@TotalPayIn", totalPayIn);
                            cmd.Parameters.AddWithValue("@TotalCashFromKKT", totalCashFromKKT ?? 0);
                            cmd.Parameters.AddWithValue("@EditTimeStamp", nowUnix);
                            cmd.ExecuteNonQuery();
                        }

                        // last_insert_rowid is per connection, so it must run on the same
                        // connection as the INSERT to get this row's Id. Convert.ToInt32 throws
                        // OverflowException once an Id passes int.MaxValue.
                        using (var cmd2 = conn.CreateCommand())
                        {
                            cmd2.CommandText = "SELECT last_insert_rowid();";
                            var lastIdObj = cmd2.ExecuteScalar();
                            int newId = Convert.ToInt32(lastIdObj);
                            return new Orders()
                            {
                                Id = newId,
                                ShiftNumber = shiftNumber,
                                ShiftClose = shiftClose,
                                PayIn = payIn,
                                PayOut = payOut,
                                TotalPayIn = totalPayIn,
                                TotalCashFromKKT = totalCashFromKKT ?? 0,
                                EditTimeStamp = nowUnix
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("InsertOrder failed (manual SQLite insert).", ex);
                    throw;
                }
            });
        }

        /// <summary>
        /// Marks every row of the shift closed, which makes those rows eligible for CleanupRequired
        /// and CleanupOldData; a shift with no rows is left as it is.
        /// </summary>
        public void UpdateShiftClose(int shiftNumber)
        {
            ExecuteDatabaseOperation(() =>
            {
                try
                {
                    using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + DatabaseFileFullPath + ";Pooling=True;Journal Mode=WAL;BusyTimeout=300000;FailIfMissing=False"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE Orders SET ShiftClose = 1 WHERE ShiftNumber = @ShiftNumber;";
                            cmd.Parameters.AddWithValue("@ShiftNumber", shiftNumber);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("UpdateShiftClose failed", ex);
                    throw;
                }
            });
        }

        /// <summary>
        /// Returns true when at least one closed-shift row was last edited before the current time
        /// minus daysCount. Example: daysCount 30 sets the cutoff 30 days back, so a closed row
        /// stamped 31 days ago gives true. ExecuteScalar returns null when SELECT 1 finds no row,
        /// which gives false.
        /// </summary>
        public bool CleanupRequired(long daysCount)
        {
            return ExecuteDatabaseOperation(() =>
            {
                try
                {
                    long lastDate = DateTime.Now.AddDays(-daysCount).ToUnixTime();
                    using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + DatabaseFileFullPath + ";Pooling=True;Journal Mode=WAL;BusyTimeout=300000;FailIfMissing=False"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT 1 FROM Orders WHERE EditTimeStamp < @LastDate AND ShiftClose = 1 LIMIT 1;";
                            cmd.Parameters.AddWithValue("@LastDate", lastDate);
                            var result = cmd.ExecuteScalar();
                            return result != null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("CleanupRequired failed", ex);
                    throw;
                }
            });
        }

        /// <summary>
        /// Deletes exactly the rows that CleanupRequired looks for: rows of closed shifts edited
        /// before the cutoff. Rows of open shifts stay, whatever their age.
        /// </summary>
        public void CleanupOldData(long daysCount)
        {
            ExecuteDatabaseOperation(() =>
            {
                try
                {
                    long lastDate = DateTime.Now.AddDays(-daysCount).ToUnixTime();
                    using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + DatabaseFileFullPath + ";Pooling=True;Journal Mode=WAL;BusyTimeout=300000;FailIfMissing=False"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "DELETE FROM Orders WHERE ShiftClose = 1 AND EditTimeStamp < @LastDate;";
                            cmd.Parameters.AddWithValue("@LastDate", lastDate);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    PluginContext.Log.InfoFormat("CleanUP finished: {0}", DateTime.Now);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("CleanupOldData failed", ex);
                    throw;
                }
            });
        }

        /// <summary>
        /// Runs func under valueOperationLock, so value-returning operations on one
        /// instance run one at a time. The caller name comes from the stack frame one level up,
        /// such as FindCash, and is used only in log lines. Any escaping exception is logged with
        /// its whole inner chain and rethrown as a plain Exception with a fixed message, with the
        /// original as InnerException.
        /// </summary>
        private T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            var callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
            try
            {
                lock (valueOperationLock)
                {
                    PluginHelpers.Debug(PluginContext.Log, $"Sql.{callerMethodName}  :: started.");
                    PluginHelpers.Debug(Log, $"Sql.{callerMethodName}  :: finished.");
                    return func();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Sql.{callerMethodName} :: Database operation failed: " + ExceptionMessages(ex));
                throw new Exception("Ошибка работы с локальной БД", ex);
            }
        }

        /// <summary>
        /// Instance field, so separate SparkOrders objects do not exclude each other.
        /// </summary>
        private object valueOperationLock = new object();

        /// <summary>
        /// Void counterpart used by UpdatePayIn, UpdateShiftClose and CleanupOldData. It locks
        /// voidOperationLock, a different object from the one used by the value-returning
        /// overload, and wraps failures the same way.
        /// </summary>
        private void ExecuteDatabaseOperation(Action action)
        {
            var callerMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
            try
            {
                lock (voidOperationLock)
                {
                    action();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Sql.{callerMethodName} :: Database operation failed: " + ExceptionMessages(ex));
                throw new Exception("Ошибка работы с локальной БД", ex);
            }
        }

        private object voidOperationLock = new object();

        /// <summary>
        /// Exception.ToString already includes inner exceptions, so each inner one appears again:
        /// for A wrapping B, the text is A's full text, two spaces, then B's full text.
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            return ex.InnerException != null ? ex + "  " + ExceptionMessages(ex.InnerException) : ex.ToString();
        }

        /// <summary>
        /// Reads columns by name. A NULL column gives the type's default, and any non-zero
        /// ShiftClose means true. Errors are logged and rethrown to the caller.
        /// </summary>
        private Orders MapReaderToOrder(IDataRecord rdr)
        {
            var order = new Orders();
            try
            {
                order.Id = rdr["Id"] != DBNull.Value ? Convert.ToInt32(rdr["Id"]) : 0;
                order.ShiftNumber = rdr["ShiftNumber"] != DBNull.Value ? Convert.ToInt32(rdr["ShiftNumber"]) : 0;
                order.ShiftClose = rdr["ShiftClose"] != DBNull.Value ? Convert.ToInt32(rdr["ShiftClose"]) != 0 : false;
                order.PayIn = rdr["PayIn"] != DBNull.Value ? Convert.ToDecimal(rdr["PayIn"]) : 0m;
                order.PayOut = rdr["PayOut"] != DBNull.Value ? Convert.ToDecimal(rdr["PayOut"]) : 0m;
                order.TotalPayIn = rdr["TotalPayIn"] != DBNull.Value ? Convert.ToDecimal(rdr["TotalPayIn"]) : 0m;
                order.TotalCashFromKKT = rdr["TotalCashFromKKT"] != DBNull.Value ? Convert.ToDecimal(rdr["TotalCashFromKKT"]) : 0m;
                order.EditTimeStamp = rdr["EditTimeStamp"] != DBNull.Value ? Convert.ToInt64(rdr["EditTimeStamp"]) : 0L;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("MapReaderToOrder failed", ex);
                throw;
            }
            return order;
        }

        /// <summary>
        /// Shortcut to PluginContext.Log, used in the error paths.
        /// </summary>
        private static ILog Log
        {
            get { return PluginContext.Log; }
        }

        /// <summary>
        /// Double-checked lock: the outer test skips locking once the instance exists, and the
        /// inner test stops two threads from both creating it. The first try wraps a new
        /// SQLiteConnection; if constructing it throws, the DataContext string constructor is tried
        /// instead. The connection argument matters only on the first call.
        /// </summary>
        public static SparkOrders GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        try
                        {
                            _instance = new SparkOrders(new System.Data.SQLite.SQLiteConnection(connection));
                            return _instance;
                        }
                        catch (Exception)
                        {
                            _instance = new SparkOrders(connection);
                            return _instance;
                        }
                    }
                }
            }
            return _instance;
        }
    }
}
