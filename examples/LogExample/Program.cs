/*
 * Takes a folder and one or more messages from the command line and writes each message through a
 * general, an error, a service and a user log writer into SQLite files in that folder. It then
 * flushes every writer and reads the files back with plain SQL, printing each row. A single
 * timestamp is used for all entries, so GetFilename(now) later names the same dated file the
 * entries went into. The service writer also records how long reading the error file took, and
 * that timing is printed back from its Queries table.
 */
using System;
using System.Diagnostics;
using Dornebex.LogUtility;
using UtilitiesLibrary.Data.SQLiteUtilities;

namespace LogExample
{
    /// <summary>
    /// Writes each message through the four log writers, then prints what each file holds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The folder plus at least one message are required; anything shorter prints the usage
            // line and exits with code 1.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: LogExample <folder> <message> [<message> ...]");
                return 1;
            }

            string folder = args[0];
            DateTime now = DateTime.UtcNow;
            LogErrorWriter errors = new LogErrorWriter { Path = folder, Name = "Errors" };
            LogServiceWriter service = new LogServiceWriter { Path = folder, Name = "Service" };
            // Company and Session hold values for the calling thread, so only entries added from
            // this thread carry "Example" and "Session 1".
            service.Company = "Example";
            service.Session = "Session 1";

            using (LogWriter log = new LogWriter { Path = folder, Name = "App" })
            using (LogUserWriter user = new LogUserWriter { Path = folder, Name = "User" })
            {
                for (int i = 1; i < args.Length; i++)
                {
                    // The watch covers the four Add calls for one message, and its elapsed
                    // milliseconds, truncated to int, are booked under "Main". For three messages,
                    // the view then shows one "Main" row with three calls.
                    Stopwatch watch = Stopwatch.StartNew();
                    log.Add(now, "Example", "Session 1", args[i], "Info");
                    errors.Add(now, LogType.Warning, "Message {0}: {1}", i, args[i]);
                    service.Add(now, LogType.Normal, args[i]);
                    user.Add(now, "Example", args[i], "Info");
                    log.AddAPIChronometer(now, "Main", (int)watch.ElapsedMilliseconds);
                }

                // Every writer is flushed before any file is opened, so the reads below see the
                // rows just added.
                log.Flush();
                errors.Flush();
                service.Flush();
                user.Flush();

                // LogsSorted lists the newest entries first, as the writer tests expect.
                Print(log.GetFilename(now), "SELECT CreatedAt, Source, Session, Type, Log FROM LogsSorted");
                Print(log.GetFilename(now), "SELECT * FROM APIChronometerView");

                string errorsQuery = "SELECT CreatedAt, Type, Log FROM Logs";
                // The elapsed time of printing the error file is recorded against the query text.
                // The Queries table keeps one row per distinct text, adding to its run count and
                // run time.
                Stopwatch queryWatch = Stopwatch.StartNew();
                Print(errors.GetFilename(), errorsQuery);
                service.AddQuery(errorsQuery, queryWatch.Elapsed.TotalMilliseconds);

                Print(service.GetFilename(now), "SELECT Company, CallId, Session, Type, Log FROM Logs");
                Print(service.GetFilename(now), "SELECT Id, Command, RunCount, RunTime FROM Queries");

                Console.WriteLine(user.GetFilename());
                // ListLog returns entries oldest first, with CreatedAt in local time.
                foreach (LogUserWriter.LogData entry in user.ListLog())
                {
                    Console.WriteLine("  {0:yyyy-MM-dd HH:mm:ss.fff} | {1} | {2} | {3}", entry.CreatedAt, entry.Source, entry.Type, entry.Log);
                }
            }

            return 0;
        }

        /// <summary>
        /// Opens a separate connector on the file for each call, runs the query and prints every
        /// row with its cells joined by " | ". Convert.ToString turns a null cell into an empty
        /// string.
        /// </summary>
        private static void Print(string file, string query)
        {
            Console.WriteLine("{0}: {1}", file, query);
            using (SQLiteConnector db = new SQLiteConnector(file))
            {
                Table table = db.Select(query);
                foreach (TableRow row in table.Rows)
                {
                    // Cells are read by column index, so the output keeps the column order of the
                    // query.
                    string[] cells = new string[table.Columns.Count];
                    for (int i = 0; i < cells.Length; i++)
                    {
                        cells[i] = Convert.ToString(row[i]);
                    }

                    Console.WriteLine("  " + string.Join(" | ", cells));
                }
            }
        }
    }
}
