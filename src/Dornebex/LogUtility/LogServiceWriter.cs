/*
 * Queues service log entries tagged with the calling thread's Company, Session and a numeric
 * CallId, and writes them to SQLite files that by default carry the entry's date in their name.
 * Company, CallId and Session live in per-thread data slots owned by the instance; Add reads them
 * on the calling thread and copies them into each LogData. The queue hands batches to the private
 * Flush, which opens one transaction per consecutive run of entries bound for the same file.
 * CallId and GetDatabase share globalCallId under the static locker, and a zero counter is seeded
 * from the highest CallId in a log file. AddQuery bypasses the queue and updates per-query timing
 * totals directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using UtilitiesLibrary.Data;
using UtilitiesLibrary.Data.SQLiteUtilities;

namespace Dornebex.LogUtility
{
	public class LogServiceWriter
	{
		public class LogData
		{
			public DateTime CreatedAt { get; set; }
			public string Company { get; set; }
			public int CallId { get; set; }
			public string Session { get; set; }
			public LogType Type { get; set; }
			public string Log { get; set; }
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

		public string Company
		{
			get
			{
				return Thread.GetData(companySlot) as string;
			}
			set
			{
				Thread.SetData(companySlot, value);
			}
		}

		//Used to generate a new ID
		private static readonly object locker = new object();
		/// <summary>
		/// Last CallId handed out; zero means not yet seeded, and CreateDatabase sets it back to
		/// zero whenever it creates a new file.
		/// </summary>
		private int globalCallId = 0;

		public int? CallId
		{
			get
			{
				// A thread keeps its CallId once it has one; only a thread without one takes the
				// lock and draws a new value.
				int? threadCallId = Thread.GetData(callIdSlot) as int?;
				if (threadCallId == null)
				{
					lock (locker)
					{
						// A counter at zero is first seeded from today's file, and the seed is this
						// thread's id, so a restart on the same day does not repeat the file's ids.
						if (this.globalCallId == 0)
						{
							// GetDatabase takes the same lock again (Monitor locks are reentrant),
							// sets globalCallId to MAX(CallId)+1 from today's UTC file and stores
							// it in this thread's slot; the connector is disposed at once.
							// Example: if the file's highest CallId is 41, this thread gets 42 and
							// the next new thread gets 43.
							GetDatabase(GetFilename(DateTime.UtcNow)).Dispose();
						}
						else
						{
							this.globalCallId = this.globalCallId + 1;
						}
						threadCallId = this.globalCallId;
						Thread.SetData(callIdSlot, threadCallId);
					}
				}
				return threadCallId;
			}
			set
			{
				Thread.SetData(callIdSlot, value);
			}
		}

		public string Session
		{
			get
			{
				return Thread.GetData(sessionSlot) as string;
			}
			set
			{
				Thread.SetData(sessionSlot, value);
			}
		}

		//Slots to store thread-specific data
		private readonly LocalDataStoreSlot companySlot;
		private readonly LocalDataStoreSlot callIdSlot;
		private readonly LocalDataStoreSlot sessionSlot;

		private bool directoryChecked = false;

		private ThreadQueue<LogData> taskQueue;

		public LogServiceWriter()
		{
			Path = "." + System.IO.Path.DirectorySeparatorChar + "Logs";
			Name = "Log";
			Extension = ".log";
			UseDate = true;
			// Each instance allocates its own unnamed slots, so two writers used on the same
			// thread keep separate Company, CallId and Session values.
			this.companySlot = Thread.AllocateDataSlot();
			this.callIdSlot = Thread.AllocateDataSlot();
			this.sessionSlot = Thread.AllocateDataSlot();

			taskQueue = new ThreadQueue<LogData>(1000);
			taskQueue.OnFlush = (l) => { Flush(l); };
		}

		private void Flush(IEnumerable<LogData> list)
		{
			string filename = string.Empty;

			SQLiteConnector db = null;
			try
			{
				foreach (var data in list)
				{
					// Only a change from the previous entry's file opens a new connector, so a
					// batch whose dates run day 1, day 2, day 1 uses three connectors and three
					// transactions, each ended and disposed before the next opens.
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

					db.Execute(
						@"INSERT INTO Logs(CreatedAt, Company, CallId, Session, Type, Log) 
							VALUES({0}, {1}, {2}, {3}, {4}, {5})"
						, data.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'")
						, data.Company
						, data.CallId
						, data.Session
						, data.Type.ToString()
						, data.Log
						);
				}
			}
			finally
			{
				//Call EndTransaction only from this Flush - Not from a previous transaction
				if (db != null)
				{
					db.EndTransaction(true);
					db.Dispose();
				}
			}
		}

		public string GetFilename(DateTime date)
		{
			string filename = string.Empty;

			// With UseDate the name is Name_yyyy-MM-dd plus Extension under Path, so each calendar
			// day of the date gets its own file; otherwise every entry shares Name plus Extension.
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
			SQLiteConnector db;

			if (!directoryChecked)
			{
				directoryChecked = true;

				// Checar se constrói os diretórios
				string dir = System.IO.Path.GetDirectoryName(filename);

				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
			}

			// The schema is ensured only when the filename differs from the last one checked, for
			// example on the first entry of a new day.
			if (CheckDBTables != filename)
			{
				CreateDatabase(filename);
			}

			db = new SQLiteConnector(filename, System.Data.SQLite.SynchronizationModes.Off, false, true);

			// When the counter is zero, it resumes one past the highest CallId in the file and
			// gives that value to the current thread, under the lock that CallId increments under.
			lock (locker)
			{
				if (this.globalCallId == 0)
				{
					this.globalCallId = db.GetScalar<int>("SELECT MAX(CallId) FROM Logs") + 1;

					Thread.SetData(callIdSlot, this.globalCallId);
				}
			}

			return db;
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
					//Cria Arquivo
					SQLiteConnector.CreateDatabase(filename, 65536, 0, System.Data.SQLite.SQLiteJournalModeEnum.Delete);

					// GetDatabase, which called this, sees the zero right after and reseeds from
					// the new file's MAX(CallId), also setting the calling thread's slot.
					globalCallId = 0;
				}

				using (SQLiteConnector db = new SQLiteConnector(filename, System.Data.SQLite.SynchronizationModes.Off, false, true))
				{
					// Cria Tabela Logs
					db.Execute(@"CREATE TABLE IF NOT EXISTS Logs (
									Id        INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
									CreatedAt DATETIME NOT NULL,
									Company   TEXT,
									CallId    INT,
									Session   TEXT,
									Type      TEXT,
									Log       TEXT
								);");
					db.Execute(@"CREATE INDEX IF NOT EXISTS IX_Logs_CallId ON Logs(CallId COLLATE BINARY)");
					db.Execute(@"CREATE INDEX IF NOT EXISTS IX_Logs_CreatedAt ON Logs(CreatedAt COLLATE BINARY)");

					// Cria Tabela Queries
					db.Execute(@"CREATE TABLE IF NOT EXISTS Queries (
									Id       TEXT    PRIMARY KEY
													 NOT NULL,
									Command  TEXT    NOT NULL,
									RunCount INTEGER DEFAULT (0) 
													 NOT NULL,
									RunTime  DOUBLE  NOT NULL
													 DEFAULT (0) 
								);");
				}

				CheckDBTables = filename;
			}
		}

		public void Add(DateTime createdAt, LogType type, string log, params object[] args)
		{
			// Formatting happens only when arguments are given; a malformed placeholder throws
			// FormatException on the caller, before anything is queued.
			if (args != null && args.Length > 0)
				log = string.Format(log, args);

			// Company and Session are read here because they come from the calling thread's slots.
			Add(createdAt, Company, Session, log, type);
		}

		public void AddQuery(string query, double milliseconds)
		{
			lock (locker)
			{
				DateTime date = DateTime.UtcNow;

				// Written straight to the current UTC day's file, not through the queue, while
				// holding the static lock that CallId and the schema code also use.
				using (SQLiteConnector db = GetDatabase(GetFilename(date)))
				{
					// Queries are keyed by the hex MD5 of their exact text, so texts that differ
					// only in spacing get separate rows.
					string id = Cryptography.ToHexMD5(query);
					if (db.Exists("SELECT Id FROM Queries WHERE Id = {0}", id))
					{
						// Example: one query timed at 10, 20 and 30 ms within the same day's file
						// ends with RunCount 3 and RunTime 60.
						db.Execute("UPDATE Queries SET RunCount = RunCount + {1}, RunTime = RunTime + {2}  WHERE Id = {0}", id, 1, milliseconds);
					}
					else
					{
						db.Execute("INSERT INTO Queries(Id, Command, RunCount, RunTime) VALUES({0}, {1}, {2}, {3})", id, query, 1, milliseconds);
					}
				}
			}
		}

		private void Add(DateTime createdAt, string company, string session, string log, LogType type)
		{
			// CallId.Value gives this thread a new id if it has none, which can open today's file
			// to seed the counter.
			int callId = CallId.Value;

			this.taskQueue.Enqueue(new LogData { CreatedAt = createdAt, Company = company, CallId = callId, Session = session, Type = type, Log = log });
		}

		public void Flush()
		{
			this.taskQueue.Flush();
		}
	}
}
