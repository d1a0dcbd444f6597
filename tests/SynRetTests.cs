/*
 * Runs the built SynRet program as a child process against throwaway settings and stub SQL
 * servers, then checks its exit code, console output, log and the rows it leaves behind. Every
 * test writes a Cashier.ini into its own temp directory, which is also the working directory for
 * each started process. StartSqlServer launches a Python stub on a loopback port and can load
 * schema.sql into it. Query is used both to seed data and to read results back as comparable text.
 * Dispose kills every process a test started and removes the temp directory.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SynRet.Tests {
    // One class, so the tests run one at a time: two SynRet copies at once would trip the one-copy check.
    public class SynRetTests : IDisposable {
        /// <summary>
        /// Four levels up from the test output directory, which the tests treat as the repository
        /// root holding src, stubs and schema.sql.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private static readonly string Out = Root + "/src/bin/Debug/net48/";
        /// <summary>
        /// A fresh directory per test instance, so each test has its own Cashier.ini, log and stub
        /// database files.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("synret").FullName;
        /// <summary>
        /// Holds every started process, including finished SynRet runs and the stub servers, so
        /// Dispose can stop them.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();

        public void Dispose()
        {
            foreach (var process in processes) {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Without a Cashier.ini, or with a missing connection string, SynRet exits with 2 and a
        /// message; enable=no exits with 0 and prints nothing.
        /// </summary>
        [Theory]
        [InlineData(null, 2, "Нет файла Cashier.ini")]
        [InlineData("enable=no\n", 0, "^$")]
        [InlineData("DstConnectionString=x\n", 2, "Нет строки соединения с базой данных источника")]
        [InlineData("SrcConnectionString=x\n", 2, "Нет строки соединения с целевой базой данных")]
        public void SettingsDecideWhetherItRuns(string settings, int code, string outputPattern)
        {
            if (settings != null) {
                WriteIni(settings);
            }
            var (exitCode, output) = RunSynRet();
            Assert.Equal(code, exitCode);
            Assert.Matches(outputPattern, output);
        }

        [Fact]
        public async Task SecondCopyExitsWhileFirstRuns()
        {
            // Port 0 lets the OS pick a free port. The listener accepts the connection but never
            // answers, so the first copy stays busy connecting while the second copy starts.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string silent = ConnectionString(((IPEndPoint)listener.LocalEndpoint).Port);
            WriteIni($"SrcConnectionString={silent}\nDstConnectionString={silent}\n");
            Start(Out + "SynRet", Out + "SynRet.exe");
            // Holding the accepted client in the using block keeps the first copy's connection
            // open until the second copy has finished. WaitAsync throws if no connection arrives
            // within 30 seconds.
            using (await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30))) {
                var (code, output) = RunSynRet();
                Assert.Equal(1, code);
                Assert.Contains("Процесс уже запущен. Выход.", output);
            }
            listener.Stop();
        }

        [Fact]
        public void SyncCopiesNewSalesOnce()
        {
            // The server already has B0 for cash desk 12 and a sale for desk 7, so the test can
            // show existing rows are not copied again and other desks are untouched.
            var (register, server) = StartRegisterAndServer(true);
            AddSale(server, "12-01 09:00:00", "12", "B0", 100);
            AddSale(server, "12-02 09:00:00", "7", "X7", 100);
            // Bills B0 to B4 carry flags 100, 100, 101, 103 and 102. Only B4 (flag 102) is
            // expected to stay off the server.
            foreach (var (time, bill, flag) in new[] {("09:00:00", "B0", 100), ("09:00:01", "B1", 100), ("11:00:00", "B2", 101), ("12:00:00", "B3", 103), ("12:30:00", "B4", 102)}) {
                AddSale(register, "12-01 " + time, "12", bill, flag);
            }
            // Payment rows reference B1, B2, B4 and B0, but only ids 1 and 2 (B1 and B2) should
            // reach the server.
            foreach (var (id, bill) in new[] {(1, "B1"), (2, "B2"), (3, "B4"), (4, "B0")}) {
                Query(register, "insert into RetPay values (@p0, @p1)", id, bill);
                Query(register, "insert into RetCardData values (@p0)", id);
            }

            var (code, output) = RunSynRet();
            Assert.Equal(0, code);
            Assert.Contains("Нормальное окончание работы", output);
            // Both sides should hold B0, B1, B2 and B3 in the same order. B0 appears once, so the
            // row already on the server was not added again.
            Assert.Equal(Query(register, "select * from retail where flag <> @p0 order by billdatetime", 102),
                         Query(server, "select * from retail where SCash = @p0 order by billdatetime", "12"));
            Assert.Equal("1,B1\n2,B2", Query(server, "select * from RetPay order by Id"));
            Assert.Equal("1\n2", Query(server, "select * from RetCardData order by RetPayID"));
            // OBJECT_ID returns NULL for a missing table, and Query turns NULL into an empty
            // string, so ",," means none of rt12, rp12 or rcd12 is left behind.
            Assert.Equal(",,", Query(server, "select OBJECT_ID(N'[rt12]'), OBJECT_ID(N'[rp12]'), OBJECT_ID(N'[rcd12]')"));

            // A second run with nothing new must not add rows. That leaves 5 sales (4 from desk 12
            // plus 1 from desk 7), 2 payments and 2 card rows.
            Assert.Equal(0, RunSynRet().Code);
            Assert.Equal("5,2,2", Query(server, "select (select count(*) from retail), (select count(*) from RetPay), (select count(*) from RetCardData)"));

            // A register without the payment tables still sends its sales.
            Query(register, "drop table RetPay");
            AddSale(register, "12-02 09:00:00", "12", "B5", 100);
            Assert.Equal(0, RunSynRet().Code);
            Assert.Equal("6", Query(server, "select count(*) from retail"));
        }

        [Fact]
        public void EmptyRegisterTableEndsNormally()
        {
            StartRegisterAndServer(true);
            var (code, output) = RunSynRet();
            Assert.Equal(0, code);
            Assert.Contains("Нет записей в таблице. Нормальный выход", output);
        }

        [Fact]
        public void SqlErrorIsLoggedWithExitCode3AndNoPassword()
        {
            // The server has no tables, so writing the sale fails with an SQL error.
            var (register, _) = StartRegisterAndServer(false);
            AddSale(register, "12-01 10:00:00", "12", "B1", 100);
            var (code, output) = RunSynRet();
            string log = File.ReadAllText(Path.Combine(dir, "SynRet.log"));
            Assert.Equal(3, code);
            Assert.Contains("Index #0\r\nMessage: ", log);
            // The connection strings contain the password "secret"; it must appear in neither the
            // output nor the log.
            Assert.DoesNotContain("secret", output + log);
        }

        private static string ConnectionString(int port)
        {
            return $"Data Source=127.0.0.1,{port};User ID=sa;Password=secret;Connect Timeout=30";
        }

        private void WriteIni(string settings)
        {
            // SynRet reads its settings from the "[SynRet.exe]" section.
            File.WriteAllText(Path.Combine(dir, "Cashier.ini"), "[SynRet.exe]\n" + settings);
        }

        private Process Start(string fileName, string arguments)
        {
            // Setting the working directory to the temp directory is how SynRet finds this test's
            // Cashier.ini and where it writes SynRet.log.
            var info = new ProcessStartInfo(fileName, arguments) {WorkingDirectory = dir, RedirectStandardOutput = true};
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["LANG"] = "C.UTF-8";
            var process = Process.Start(info);
            processes.Add(process);
            return process;
        }

        private (int Code, string Output) RunSynRet()
        {
            var process = Start(Out + "SynRet", Out + "SynRet.exe");
            // Reading all output before WaitForExit keeps the child from blocking on a full stdout
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private (string Register, string Server) StartRegisterAndServer(bool serverHasTables)
        {
            string register = StartSqlServer(true), server = StartSqlServer(serverHasTables);
            // The register is the source and the server the target. enablelog=yes makes SynRet
            // write SynRet.log.
            WriteIni($"enablelog=yes\nSrcConnectionString={register}\nDstConnectionString={server}\n");
            return (register, server);
        }

        private string StartSqlServer(bool withTables)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener only reserves a free port number. It is stopped so the stub can bind
            // the same port.
            listener.Stop();
            Start("python3", $"{Root}/stubs/sqlserver.py {port} {dir}/{port}.db");
            // Waits up to 10 seconds for the stub to start listening before any connection is
            // tried.
            SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port), 10000);
            if (withTables) {
                Query(ConnectionString(port), File.ReadAllText(Path.Combine(Root, "schema.sql")));
            }
            return ConnectionString(port);
        }

        private static void AddSale(string connectionString, string time, string cash, string bill, int flag)
        {
            // The year is fixed here, so callers pass only month, day and time. The
            // fifth-from-last argument is the flag value.
            Query(connectionString, "insert into retail values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
                    $"2026-{time}", 1, cash, bill, "1.5", "10.25", "1", "op", flag, 7, 0, 5);
        }

        /// <summary>
        /// Returns each row's values joined with commas and rows joined with "\n". A statement that
        /// returns no rows gives an empty string, so inserts and scripts use the same helper.
        /// </summary>
        private static string Query(string connectionString, string sql, params object[] values)
        {
            using (var connection = new SqlConnection(connectionString)) {
                connection.Open();
                var command = new SqlCommand(sql, connection);
                for (var i = 0; i < values.Length; i++) {
                    // Arguments bind in order to @p0, @p1 and so on, matching the names used in
                    // the SQL text.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                using (var reader = command.ExecuteReader()) {
                    var rows = new List<string>();
                    while (reader.Read()) {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        // DBNull values become empty strings here, so NULL columns show as nothing
                        // between commas.
                        rows.Add(string.Join(",", row));
                    }
                    return string.Join("\n", rows);
                }
            }
        }
    }
}
