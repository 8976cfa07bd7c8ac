/*
 * Queues two kinds of records, free-text log lines and API timing samples, and writes them to
 * SQLite files named by date by default. Add and AddAPIChronometer both enqueue LogData, with
 * Table set to Logs or APIChronometer, and the private Flush routes each entry to that table.
 * Flush uses one transaction per consecutive run of entries bound for the same file.
 * CreateDatabase also defines the LogsSorted view, newest first, and APIChronometerView, which
 * totals calls and elapsed milliseconds per Method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using UtilitiesLibrary.Data.SQLiteUtilities;

namespace Dornebex.LogUtility
{
	public class LogWriter : IDisposable
	{
		public class LogData
		{
			public string Table { get; set; }
			public DateTime CreatedAt { get; set; }
			public string Source { get; set; }
			public string Session { get; set; }
			public string Type { get; set; }
			public string Log { get; set; }

			/// <summary>
			/// Method and TotalMilliseconds are filled only for APIChronometer entries; Source,
			/// Session, Log and Type only for Logs entries.
			/// </summary>
			public string Method { get; set; }
			public int TotalMilliseconds { get; set; }
		}

		private string path;
		public string Path
		{
			get
			{
				return path;
			}
			set
			{
				path = value;
				directoryChecked = false;
			}
		}

		public string Name { get; set; }

		public string Extension { get; set; }

		public bool UseDate { get; set; }

		private string CheckDBTables { get; set; }

		private bool directoryChecked = false;

		/// <summary>
		/// Static, so directory and schema work is serialized across all LogWriter instances in the
		/// process, not only this one.
		/// </summary>
		private static readonly object locker = new object();

		private ThreadQueue<LogData> taskQueue;

		public LogWriter()
		{
			Path = "." + System.IO.Path.DirectorySeparatorChar + "Logs";
			Name = "Log";
			Extension = ".log";
			UseDate = true;

			taskQueue = new ThreadQueue<LogData>(2000);
			taskQueue.OnFlush = (l) => { Flush(l); };
		}

		private void Flush(IEnumerable<LogData> list)
		{
			string filename = string.Empty;

			SQLiteConnector db = null;

			try
			{
				// Each table's command is built on first use and reused for the rest of the batch,
				// even after a switch to another file, by binding it to the current connector
				// through GetCommand(db).
				Query command = null, command2 = null;

				foreach (var data in list)
				{
					String new_filename = GetFilename(data.CreatedAt);
					if (filename != new_filename)
					{
						//Gera uma nova conexão - com o nome do banco para o lote de Logs ou o que estiver no lote
						filename = new_filename;

						if (db != null)
						{
							db.EndTransaction(true);
							db.Dispose();
						}

						db = GetDatabase(filename);
						db.Execute("PRAGMA synchronous = OFF;");

						//Transação de acordo com o arquivo
						db.BeginTransaction(IsolationLevel.Serializable);
					}

					// A Table value other than the two cases below is skipped and nothing is
					// written for it.
					switch (data.Table)
					{
						case "Logs":
							{
								if (command == null)
									command = db.GetCommand("INSERT INTO Logs(CreatedAt, Source, Session, Log, Type) VALUES(@pCreatedAt, @pSource, @pSession, @pLog, @pType)");
									
								// CreatedAt goes in as text with a literal Z appended whatever its
								// Kind, so text ordering on CreatedAt matches time ordering.
								command["@pCreatedAt"] = data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'");
								command["@pSource"] = data.Source;
								command["@pSession"] = data.Session;
								command["@pLog"] = data.Log;
								command["@pType"] = data.Type;

								command.GetCommand(db).ExecuteNonQuery();
							}
							break;

						case "APIChronometer":
							{
								if (command2 == null)
									command2 = db.GetCommand("INSERT INTO APIChronometer(CreatedAt, Method, Elapsed) VALUES(@pCreatedAt, @pMethod, @pElapsed)");

								command2["@pCreatedAt"] = data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'");
								command2["@pMethod"] = data.Method;
								command2["@pElapsed"] = data.TotalMilliseconds;

								command2.GetCommand(db).ExecuteNonQuery();
							}
							break;
					}
				}
			}
			catch { }
			finally
			{
				//Call EndTransaction only from this Flush - Not from a previous transaction
				if (db != null)
				{
					// Also reached after the empty catch above has swallowed an exception, so a
					// failed insert drops the rest of the batch and no error reaches the queue.
					db.EndTransaction(true);
					db.Dispose();
				}
			}
		}

		public string GetFilename(DateTime date)
		{
			string filename = string.Empty;

			// With UseDate each calendar day of the entry's date gets its own Name_yyyy-MM-dd
			// file; otherwise all entries share one file.
			if (UseDate)
				filename = string.Format("{0}_{1}{2}", Name, date.ToString("yyyy-MM-dd"), Extension);
			else
				filename = string.Format("{0}{1}", Name, Extension);

			return System.IO.Path.Combine(Path, filename);
		}

		/// <summary>
		/// Gets a logging database
		/// </summary>
		internal SQLiteConnector GetDatabase(string filename)
		{
			lock (locker)
			{
				if (!directoryChecked)
				{
					directoryChecked = true;

					// Checar se constrói os diretórios
					string dir = System.IO.Path.GetDirectoryName(filename);

					if (!Directory.Exists(dir))
						Directory.CreateDirectory(dir);
				}

				// The CREATE statements run only when the filename differs from the last one
				// checked, such as on the first entry of a new day.
				if (CheckDBTables != filename)
				{
					CreateDatabase(filename);
				}

				return new SQLiteConnector(filename, System.Data.SQLite.SynchronizationModes.Normal, false, true);
			}
		}

		/// <summary>
		/// Cria o banco de dados de log
		/// </summary>
		private void CreateDatabase(string filename)
		{
			lock (locker)
			{
				if (!File.Exists(filename))
				{
					//Create File
					SQLiteConnector.CreateDatabase(filename, 65536, 0, System.Data.SQLite.SQLiteJournalModeEnum.Delete);
				}

				using (SQLiteConnector db = new SQLiteConnector(filename, System.Data.SQLite.SynchronizationModes.Normal, false, true))
				{
					// Cria Tabela Logs
					db.Execute(@"CREATE TABLE IF NOT EXISTS Logs (
									Id        INTEGER  PRIMARY KEY AUTOINCREMENT
													   NOT NULL,
									CreatedAt DATETIME NOT NULL,
									Source    TEXT,
									Session   TEXT,
									Log       TEXT,
									Type      TEXT
								);");

					// Cria Tabela APIChronometer
					db.Execute(@"CREATE TABLE IF NOT EXISTS APIChronometer (
									Id        INTEGER  PRIMARY KEY AUTOINCREMENT
													   NOT NULL,
									CreatedAt DATETIME NOT NULL,
									Method    TEXT NOT NULL,
									Elapsed   INT NOT NULL
								);");

					// Cria View LogsSorted
					db.Execute(@"CREATE VIEW IF NOT EXISTS LogsSorted AS
									SELECT *, LENGTH(Log) AS LogLength
									FROM Logs
									ORDER BY Id DESC;");

					//Cria View APIChronometerView
					db.Execute(@"CREATE VIEW IF NOT EXISTS APIChronometerView AS
								SELECT Method, COUNT(*) AS TotalCalls, SUM(Elapsed) AS TotalMilliseconds, ROUND(AVG(Elapsed), 1) AverageTime FROM APIChronometer
								GROUP BY Method
								ORDER BY Method ASC");
				}

				CheckDBTables = filename;
			}
		}

		public void Add(DateTime date, string source, string session, string log, string type)
		{
			this.taskQueue.Enqueue(new LogData { CreatedAt = date, Table = "Logs", Source = source, Session = session, Log = log, Type = type });
		}

		public void AddAPIChronometer(DateTime date, string method, int totalMilliseconds)
		{
			this.taskQueue.Enqueue(new LogData { Table = "APIChronometer", CreatedAt = date, Method = method, TotalMilliseconds = totalMilliseconds });
		}

		public void Flush()
		{
			this.taskQueue.Flush();
		}

		public void Dispose()
		{
			// Disposes the queue first, then clears every SQLite connection pool in the process
			// and forces a garbage collection.
			taskQueue.Dispose();

			SQLiteConnection.ClearAllPools();

			GC.Collect();
		}
	}
}
