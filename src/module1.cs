/*
 * Copies new bills for one cash register from a local source database to a destination server
 * database, driven by settings read from Cashier.ini in the current directory. Main reads the ini
 * section named after the executable's file name, finds the register of the newest local bill, and
 * asks the destination for that register's latest stored bill time. It then builds # tables on the
 * source connection holding only newer rows, bulk copies each one into a per-register staging
 * table on the destination, and moves all staged rows into the real tables in one transaction.
 * Exit codes are 0 for a normal end, disabled or empty, 1 for a second instance, 2 for missing
 * configuration and 3 for an SQL error.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SynRet {
    internal static class Module1 {
        /// <summary>
        /// A relative name such as "SynRet.log", so the file lands in the current directory, beside
        /// Cashier.ini.
        /// </summary>
        private static string LOG_FILENAME = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location) + ".log";
        /// <summary>
        /// Set only after the enablelog key is read, so earlier messages, such as the
        /// duplicate-process one, reach only the console.
        /// </summary>
        private static bool LOG_ENABLE = false;

        [STAThread]
        public static void Main()
        {
            string iniPath = $@"{Directory.GetCurrentDirectory()}\Cashier.ini";
            string progName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

            // Maps each table copied to the prefix of its staging table on the destination; with
            // register "12", retail stages in [rt12].
            Dictionary<String, String> tables = new Dictionary<string, string> {{"retail", "rt"}, {"RetPay", "rp"}, {"RetCardData", "rcd"}};

            if (!File.Exists(iniPath)) {
                Console.WriteLine("Нет файла Cashier.ini. Выход.");
                Environment.Exit(2);
            }

            // Counts processes with this process's name, itself included, so a count above one
            // means another instance is running.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1) {
                Log("Процесс уже запущен. Выход.");
                Environment.Exit(1);
            }

            StringBuilder returnedValue = new StringBuilder(500);
            string key = "enable";
            string defaultValue = "yes";
            // The 500-character buffer caps every value read, and the same buffer is reused for
            // each key.
            GetPrivateProfileString(ref progName, ref key, ref defaultValue, returnedValue, returnedValue.Capacity, ref iniPath);
            // Only the exact value "no" stops the run; a missing key yields the default "yes".
            if (returnedValue.ToString() == "no") {
                Environment.Exit(0);
            }
            key = "enablelog";
            defaultValue = "no";
            GetPrivateProfileString(ref progName, ref key, ref defaultValue, returnedValue, returnedValue.Capacity, ref iniPath);
            if (returnedValue.ToString() == "yes") {
                LOG_ENABLE = true;
            }

            string srcConnString;
            key = "SrcConnectionString";
            defaultValue = "";
            // The API returns the number of characters copied, so a missing key and an empty value
            // both give 0 with the empty default and end the run.
            if (GetPrivateProfileString(ref progName, ref key, ref defaultValue, returnedValue, returnedValue.Capacity, ref iniPath) == 0) {
                Log("Нет строки соединения с базой данных источника");
                Environment.Exit(2);
            }
            srcConnString = returnedValue.ToString();

            string dstConnString;
            key = "DstConnectionString";
            defaultValue = "";
            if (GetPrivateProfileString(ref progName, ref key, ref defaultValue, returnedValue, returnedValue.Capacity, ref iniPath) == 0) {
                Log("Нет строки соединения с целевой базой данных");
                Environment.Exit(2);
            }
            dstConnString = returnedValue.ToString();

            returnedValue = null;

            Log($"Файл конфигурации считан с параметрами: {HidePassword(dstConnString)} | {HidePassword(srcConnString)}");

            try {
                using (var srcConn = new SqlConnection(srcConnString)) {
                    srcConn.Open();
                    // When several rows share the newest billdatetime, ExecuteScalar takes the
                    // register from the first one returned.
                    SqlCommand trgCmd = new SqlCommand("select SCash from retail where billdatetime = (select max(billdatetime) from retail)", srcConn);
                    string lastScash = Convert.ToString(trgCmd.ExecuteScalar());
                    // Convert.ToString turns both a null result (empty table) and DBNull into "",
                    // so both end here.
                    if (lastScash == "") {
                        Log("Нет записей в таблице. Нормальный выход");
                        Environment.Exit(0);
                    }
                    Log($"Последняя запись в локальной таблице: {lastScash}");

                    using (var dstConn = new SqlConnection(dstConnString)) {
                        dstConn.Open();
                        // Finds the newest bill this register already has on the server. With no
                        // server rows it falls back to a fixed start date, so every local row counts
                        // as new. Style 121 with nchar(23) yields "yyyy-mm-dd hh:mi:ss.mmm", which
                        // the next batch parses back with the same style, so every later bill counts.
                        trgCmd = new SqlCommand("select CONVERT(nchar(23),ISNULL(max(billdatetime),'2000-01-01 00:00:01'),121) from retail where (flag = 101 or flag = 103 or flag = 100) and  SCash = @scash", dstConn);
                        trgCmd.Parameters.AddWithValue("@scash", lastScash);
                        string lastBillDateTime = Convert.ToString(trgCmd.ExecuteScalar());
                        Log("Последняя запись в серверной таблице: " + lastBillDateTime);

                        // Runs on srcConn so the # tables stay in that session for the reads
                        // below. Only bills with flag 100, 101 or 103 newer than the server's
                        // latest are taken. RetPay and RetCardData are copied only when the
                        // sys.objects count is 2, meaning both are found, and only for the bills
                        // chosen.
                        trgCmd = new SqlCommand(@"BEGIN TRY 
    If (Not OBJECT_ID('tempdb..#retail') IS NULL) DROP TABLE #retail 
    If (Not OBJECT_ID('tempdb..#RetPay') IS NULL) DROP TABLE #RetPay 
    If(Not OBJECT_ID('tempdb..#RetCardData') IS NULL) DROP TABLE #RetCardData 
    BEGIN TRAN	
        SELECT billdatetime,Sklad,CAST(SCash As nvarchar(8)) AS SCash,
		CAST(billnumber AS nchar(18)) AS billnumber, 
        CAST(quantity AS numeric(15,3)) AS quantity,CAST(price AS numeric(15,2)) AS price,  
        CAST(paytype AS nchar(2)) AS paytype,CAST(operator AS nvarchar(15)) AS operator,flag,IDDocSale,IDDocRet,IDNom INTO #retail 
     FROM retail WHERE SCash = '" + EscapeLiteral(lastScash) + @"' AND (flag = 101 or flag = 103 or flag = 100) AND billdatetime > CONVERT(datetime,'" + EscapeLiteral(lastBillDateTime) + @"',121) ORDER BY billdatetime 
	 IF  (SELECT COUNT(*) FROM sys.objects WHERE object_id = OBJECT_ID(N'[RetPay]') OR object_id = OBJECT_ID(N'[RetCardData]') AND type in (N'U')) = 2  
		BEGIN 
			SELECT * INTO #RetPay FROM RetPay WHERE BillNumber IN (SELECT billnumber FROM #retail GROUP BY billnumber) 
			SELECT * INTO #RetCardData FROM RetCardData WHERE RetPayID IN (select Id from #RetPay) 
		END 
	COMMIT TRAN 
END TRY 
BEGIN CATCH	 
    ROLLBACK TRAN
    DECLARE @ErrorMessage NVARCHAR(4000);  
    DECLARE @ErrorSeverity INT;
    DECLARE @ErrorState INT;
    SELECT @ErrorMessage = ERROR_MESSAGE() ,  @ErrorSeverity = ERROR_SEVERITY(),@ErrorState = ERROR_STATE();
    RAISERROR (@ErrorMessage, @ErrorSeverity, @ErrorState );
END CATCH ", srcConn);

                        trgCmd.ExecuteNonQuery();
                        // Logged after the command has run, so a failing batch never reaches the
                        // log through this line.
                        Log($"Выполняем команду: {trgCmd.CommandText}");

                        // Batch text for the destination; each table with rows appends its insert
                        // and drop, and the closing COMMIT/CATCH is added after the loop.
                        var anyData = false;
                        var cmdText = @"set nocount on
BEGIN TRY
    BEGIN TRAN
";

                        foreach (KeyValuePair<String, String> table in tables) {
                            // A payment table that the register lacks has no # table and is skipped.
                            trgCmd = new SqlCommand($"IF (Not OBJECT_ID('tempdb..#{table.Key}') IS NULL) select * from #{table.Key}", srcConn);
                            // Without MARS a connection holds one open reader at a time, so this
                            // reader must be closed before the next table's command on srcConn.
                            SqlDataReader myReader = trgCmd.ExecuteReader();

                            if (myReader.HasRows) {
                                anyData = true;
                                // Trimming SCash keeps padded values such as "12  " from producing
                                // [rp12  ]; QuoteName brackets the name and doubles any ].
                                var tmpTable = QuoteName($"{table.Value}{lastScash.Trim()}");
                                new SqlCommand($"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'{EscapeLiteral(tmpTable)}') AND type in (N'U')) drop table {tmpTable}", dstConn).ExecuteNonQuery();                                
                                // The where 1 = 2 copy gives the staging table the destination
                                // table's columns and no rows, so the later insert's select *
                                // lines up.
                                new SqlCommand($"select * into {tmpTable} from {table.Key} where 1 = 2", dstConn).ExecuteNonQuery();

								// SqlBulkCopy opens its own connection from dstConnString, so the
								// staging table must be a real table; a # table made on dstConn
								// would not be visible to it. Columns map by position, so each #
								// table's column order must match the destination table's.
								using (var copy = new SqlBulkCopy(dstConnString)) {
                                    copy.DestinationTableName = tmpTable;
                                    copy.WriteToServer(myReader);
                                }
								
                                // The move into the real table is deferred so all tables commit or
                                // roll back together in one transaction.
                                cmdText +=
                                    "     insert into " + table.Key + " select * from " + tmpTable + @"
           drop table " + tmpTable + @"
";
                            }
                            // Runs whether or not the reader had rows, freeing srcConn for the
                            // next table.
                            myReader.Close();
                        }

                        cmdText += @"   COMMIT TRAN
END TRY
BEGIN CATCH
    ROLLBACK TRAN
    DECLARE @ErrorMessage NVARCHAR(4000);  
    DECLARE @ErrorSeverity INT;
    DECLARE @ErrorState INT;
    SELECT @ErrorMessage = ERROR_MESSAGE() ,  @ErrorSeverity = ERROR_SEVERITY(),@ErrorState = ERROR_STATE();
    RAISERROR (@ErrorMessage, @ErrorSeverity, @ErrorState );
END CATCH";

                        // With no new rows in any table the batch is skipped, leaving only the
                        // COMMIT/CATCH text unused.
                        if (anyData) {
                            new SqlCommand(cmdText, dstConn).ExecuteNonQuery();
                            Log($"Выполняем команду: {cmdText}");
                        }
                    }
                }
            } catch (SqlException ex) {
                // Raised errors from either T-SQL CATCH block arrive here as SqlException and end
                // the run with code 3.
                LogSqlException(ex);
                Environment.Exit(3);
            }

            Log("Нормальное окончание работы");
            Environment.Exit(0);
        }

        /// <summary>
        /// Writes every error in the exception as one log entry, with index, message, line, source
        /// and procedure for each.
        /// </summary>
        public static void LogSqlException(SqlException ex)
        {
            StringBuilder errorMessages = new StringBuilder();
            for (var i = 0; i < ex.Errors.Count; i++) {
                errorMessages.Append("Index #" + i + "\r\nMessage: " + ex.Errors[i].Message + "\r\nLineNumber: " +
                                     ex.Errors[i].LineNumber + "\r\nSource: " + ex.Errors[i].Source + "\r\nProcedure: " + ex.Errors[i].Procedure + "\r\n");
            }
            Log(errorMessages.ToString());
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a T-SQL '...' literal; "O'Neil" becomes
        /// "O''Neil".
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Drops the Password entry before a connection string is logged; a string the builder
        /// cannot parse is shown as "***".
        /// </summary>
        private static string HidePassword(string connectionString)
        {
            try {
                var builder = new SqlConnectionStringBuilder(connectionString);
                builder.Remove("Password");
                return builder.ConnectionString;
            } catch (ArgumentException) {
                return "***";
            }
        }

        /// <summary>
        /// Always writes to the console, and appends to the log file only when logging is enabled,
        /// opening and closing the file for each message.
        /// </summary>
        public static void Log(string logMessage)
        {
            Console.WriteLine("{0} : {1}", DateTime.Now, logMessage);
            if (LOG_ENABLE) {
                using (StreamWriter streamWriter = File.AppendText(LOG_FILENAME)) {
                    streamWriter.WriteLine("{0} : {1}", DateTime.Now, logMessage);
                }
            }
        }

        /// <summary>
        /// Win32 ini reader; VBByRefStr passes each string by reference as the API expects, and the
        /// return value is the count of characters copied.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetPrivateProfileString([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpAppName, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpKeyName, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpDefault, StringBuilder lpReturnedString, int nSize, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpFileName);
    }
}
