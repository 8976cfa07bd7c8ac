/*
 * Drives each log writer against real SQLite files in a temporary folder. The writer writes, is
 * flushed or disposed, and a separate connector then reads the file to check its rows. The tests
 * cover date-based file names, the newest-first order of LogsSorted, per-method timing totals,
 * message formatting and per-thread Company and Session tags. They also cover CallId continuity
 * across writers, one Queries row per text, and the user writer's wait for a Name and its trimming
 * of rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UtilitiesLibrary.Data.SQLiteUtilities;
using Xunit;

namespace Dornebex.LogUtility.Tests
{
    public class LogWritersTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly TempFolder folder = new TempFolder();

        public void Dispose()
        {
            folder.Dispose();
        }

        /// <summary>
        /// The connector is disposed before the caller uses the returned Table, so assertions work
        /// on rows already read.
        /// </summary>
        private static Table Select(string file, string sql)
        {
            using (SQLiteConnector db = new SQLiteConnector(file))
            {
                return db.Select(sql);
            }
        }

        [Fact]
        public void LogWriterWritesLogsIntoTheDayFileNewestFirst()
        {
            using (LogWriter writer = new LogWriter { Path = folder.Path, Name = "App" })
            {
                // With dates in the name, two entries from 5 March go to "App_2026-03-05.log" and
                // the 6 March entry goes to a second file.
                writer.Add(new DateTime(2026, 3, 5, 10, 0, 0), "Api", "S1", "first", "Info");
                writer.Add(new DateTime(2026, 3, 5, 11, 0, 0), "Api", "S1", "second!", "Error");
                writer.Add(new DateTime(2026, 3, 6, 9, 0, 0), "Api", "S2", "next day", "Info");
                writer.Flush();
            }

            Table day1 = Select(folder.File("App_2026-03-05.log"), "SELECT Source, Session, Log, Type, LogLength FROM LogsSorted");
            // The 11:00 entry comes before the 10:00 one. LogLength 7 is the length of "second!".
            Assert.Equal(new[] { "second!", "first" }, day1.Rows.Select(r => r.Get("Log", "")));
            Assert.Equal(7, day1.Rows[0].Get("LogLength", 0));
            Assert.Equal("Error", day1.Rows[0].Get("Type", ""));
            Assert.Equal("S1", day1.Rows[0].Get("Session", ""));

            Table day2 = Select(folder.File("App_2026-03-06.log"), "SELECT Log FROM LogsSorted");
            Assert.Equal("next day", Assert.Single(day2.Rows).Get("Log", ""));
        }

        [Fact]
        public void LogWriterWithoutDateWritesOneFile()
        {
            // With UseDate false, both dates land in "App.log". Dispose alone, without Flush, is
            // expected to write both rows.
            using (LogWriter writer = new LogWriter { Path = folder.Path, Name = "App", UseDate = false })
            {
                writer.Add(new DateTime(2026, 3, 5), "Api", "S1", "one", "Info");
                writer.Add(new DateTime(2026, 3, 6), "Api", "S1", "two", "Info");
            }

            Assert.Equal(2, Select(folder.File("App.log"), "SELECT * FROM Logs").Rows.Count);
        }

        [Fact]
        public void LogWriterSumsAPITimingsPerMethod()
        {
            using (LogWriter writer = new LogWriter { Path = folder.Path, Name = "Api", UseDate = false })
            {
                DateTime now = DateTime.UtcNow;
                // GetUser totals 10 + 25 = 35 ms over 2 calls, giving an AverageTime of 17.5. Save
                // gets its own row, listed after GetUser.
                writer.AddAPIChronometer(now, "GetUser", 10);
                writer.AddAPIChronometer(now, "GetUser", 25);
                writer.AddAPIChronometer(now, "Save", 7);
                writer.Flush();
            }

            Table view = Select(folder.File("Api.log"), "SELECT * FROM APIChronometerView");
            Assert.Equal(new[] { "GetUser", "Save" }, view.Rows.Select(r => r.Get("Method", "")));
            Assert.Equal(2, view.Rows[0].Get("TotalCalls", 0));
            Assert.Equal(35, view.Rows[0].Get("TotalMilliseconds", 0));
            Assert.Equal(17.5, view.Rows[0].Get("AverageTime", 0.0));
        }

        [Fact]
        public void LogErrorWriterFormatsOnlyWithArgs()
        {
            LogErrorWriter writer = new LogErrorWriter { Path = folder.Path, Name = "Errors" };
            // With arguments, the text is formatted, giving "Disk C at 93%". Without arguments, it
            // is stored as given, so "{braces}" is not read as a placeholder, which string.Format
            // would reject. This file's name carries no date.
            writer.Add(DateTime.UtcNow, LogType.Warning, "Disk {0} at {1}%", "C", 93);
            writer.Add(DateTime.UtcNow, LogType.Error, "Literal {braces}");
            writer.Flush();

            Table logs = Select(folder.File("Errors.log"), "SELECT Type, Log FROM Logs ORDER BY Id");
            Assert.Equal(new[] { "Warning", "Error" }, logs.Rows.Select(r => r.Get("Type", "")));
            Assert.Equal(new[] { "Disk C at 93%", "Literal {braces}" }, logs.Rows.Select(r => r.Get("Log", "")));
        }

        [Fact]
        public void LogServiceWriterTagsEntriesWithTheCallersThreadValues()
        {
            // Company and Session are expected to be kept per thread, not per writer.
            LogServiceWriter writer = new LogServiceWriter { Path = folder.Path, Name = "Service" };
            DateTime date = new DateTime(2026, 3, 5, 12, 0, 0);
            writer.Company = "Acme";
            writer.Session = "S1";
            writer.Add(date, LogType.Normal, "Call {0}", 1);

            // The sentinel is overwritten with null, which shows the other thread does not see
            // "Acme" set by this thread.
            string otherThreadCompany = "unread";
            Thread other = new Thread(() =>
            {
                otherThreadCompany = writer.Company;
                writer.Company = "Globex";
                writer.Session = "S2";
                writer.Add(date, LogType.Data, "other thread");
            });
            other.Start();
            other.Join();

            writer.Add(date, LogType.Normal, "Call 2");
            writer.Flush();

            Assert.Null(otherThreadCompany);
            Table logs = Select(writer.GetFilename(date), "SELECT Company, Session, CallId, Type, Log FROM Logs ORDER BY Id");
            Assert.Equal(new[] { "Acme", "Globex", "Acme" }, logs.Rows.Select(r => r.Get("Company", "")));
            Assert.Equal(new[] { "S1", "S2", "S1" }, logs.Rows.Select(r => r.Get("Session", "")));
            Assert.Equal(new[] { "Call 1", "other thread", "Call 2" }, logs.Rows.Select(r => r.Get("Log", "")));
            Assert.Equal("Data", logs.Rows[1].Get("Type", ""));
            // Both entries from the test thread share one CallId, while the other thread's entry
            // gets a different one.
            int[] callIds = logs.Rows.Select(r => r.Get("CallId", 0)).ToArray();
            Assert.Equal(callIds[0], callIds[2]);
            Assert.NotEqual(callIds[0], callIds[1]);
        }

        [Fact]
        public void LogServiceWriterResumesCallIdsFromTheFileAfterARestart()
        {
            // A second writer on the same file must give a CallId greater than the one already
            // stored, so ids keep rising across separate writers.
            LogServiceWriter first = new LogServiceWriter { Path = folder.Path, Name = "Service", UseDate = false };
            first.Add(DateTime.UtcNow, LogType.Normal, "before the restart");
            first.Flush();

            LogServiceWriter second = new LogServiceWriter { Path = folder.Path, Name = "Service", UseDate = false };
            second.Add(DateTime.UtcNow, LogType.Normal, "after the restart");
            second.Flush();

            Table logs = Select(second.GetFilename(DateTime.UtcNow), "SELECT CallId FROM Logs ORDER BY Id");
            Assert.Equal(2, logs.Rows.Count);
            Assert.True(logs.Rows[1].Get("CallId", 0) > logs.Rows[0].Get("CallId", 0));
        }

        [Fact]
        public void LogServiceWriterKeepsOneQueryRowPerText()
        {
            LogServiceWriter writer = new LogServiceWriter { Path = folder.Path, Name = "Service", UseDate = false };
            // Rows are keyed by the MD5 hex of the UTF-8 text. "SELECT 1" twice yields one row
            // with RunCount 2 and RunTime 1.5 + 2.0 = 3.5. No Flush is called before reading.
            writer.AddQuery("SELECT 1", 1.5);
            writer.AddQuery("SELECT 1", 2.0);
            writer.AddQuery("SELECT 2", 4.0);

            Table queries = Select(writer.GetFilename(DateTime.UtcNow), "SELECT * FROM Queries ORDER BY Command");
            Assert.Equal(2, queries.Rows.Count);
            Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("SELECT 1"))), queries.Rows[0].Get("Id", ""));
            Assert.Equal(2, queries.Rows[0].Get("RunCount", 0));
            Assert.Equal(3.5, queries.Rows[0].Get("RunTime", 0.0));
            Assert.Equal(1, queries.Rows[1].Get("RunCount", 0));
        }

        [Fact]
        public void LogUserWriterWaitsForANameThenKeepsTheLastRows()
        {
            // Without a Name, Flush writes no file and the entries stay pending. Once Name is set,
            // Flush writes them, and with KeepRows 3 and AutoDeleteRowsEach 2 the test expects
            // only entries 6 to 9 to remain.
            using (LogUserWriter writer = new LogUserWriter { Path = folder.Path, KeepRows = 3, AutoDeleteRowsEach = 2 })
            {
                for (int i = 1; i <= 9; i++)
                {
                    writer.Add(DateTime.Now, "Web", "entry " + i, "Info");
                }
                writer.Flush();
                Assert.Empty(System.IO.Directory.GetFiles(folder.Path));

                writer.Name = "alice";
                writer.Flush();

                Assert.Equal(new[] { "entry 6", "entry 7", "entry 8", "entry 9" }, writer.ListLog().Select(l => l.Log));
            }
        }

        [Fact]
        public void LogUserWriterListsEntriesOldestFirstInLocalTime()
        {
            // Times with milliseconds must come back with the same ticks. Assert.Equal on DateTime
            // compares ticks, not Kind.
            DateTime first = new DateTime(2026, 3, 5, 10, 20, 30, 123, DateTimeKind.Local);
            DateTime second = first.AddSeconds(1).AddMilliseconds(456);
            using (LogUserWriter writer = new LogUserWriter { Path = folder.Path, Name = "bob" })
            {
                writer.Add(first, "Web", "login", "Info");
                writer.Add(second, "Web", "logout", "Info");
                writer.Flush();

                List<LogUserWriter.LogData> entries = writer.ListLog().ToList();
                Assert.Equal(new[] { first, second }, entries.Select(e => e.CreatedAt));
                Assert.Equal(new[] { "login", "logout" }, entries.Select(e => e.Log));
                Assert.Equal("Web", entries[0].Source);
                Assert.Equal("Info", entries[0].Type);
            }
        }
    }
}
