// Stand-in for the trace library: written from the program's calls, with only the members the
// program calls. Entries go as plain text lines into the files named by file(...) connections;
// pipe(...) and tcp(...) connections have no viewer here and are passed over.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Gurock.SmartInspect
{
	// The order matters: an entry is written when its level is at or above the instance's Level.
	public enum Level { Debug, Verbose, Message, Warning, Error, Fatal, Control }

	public enum ClockResolution { High }

	public enum SourceId { Html }

	// Title: the entry is its title only; Data: the entry carries text in Data.
	public enum ViewerId { Title, Data }

	public enum LogEntryType
	{
		Message, Verbose, Debug, Error, EnterMethod, LeaveMethod, EnterThread, LeaveThread,
		EnterProcess, LeaveProcess, VariableValue, Object, Text, Sql, Source, Table
	}

	public class LogEntry
	{
		internal LogEntry(string sessionName, LogEntryType type, ViewerId viewerId, string title, string data)
		{
			Timestamp = DateTime.Now;
			SessionName = sessionName;
			LogEntryType = type;
			ViewerId = viewerId;
			Title = title ?? string.Empty;
			Data = data;
		}

		internal DateTime Timestamp { get; }
		public string SessionName { get; }
		public LogEntryType LogEntryType { get; }
		public ViewerId ViewerId { get; }
		public string Title { get; }
		public string Data { get; }
	}

	public class LogEntryEventArgs : EventArgs
	{
		public LogEntryEventArgs(LogEntry logEntry) { LogEntry = logEntry; }
		public LogEntry LogEntry { get; }
	}

	public delegate void LogEntryEventHandler(object sender, LogEntryEventArgs e);

	public static class SiAuto
	{
		public static readonly SmartInspect Si = new SmartInspect("Auto");
		public static readonly Session Main = Si.AddSession("Main");
	}

	public class SmartInspect : IDisposable
	{
		// The instances whose LogEntry handlers run on this thread right now: an entry logged into
		// the same instance from its own handler is written but raises no event again.
		[ThreadStatic] private static List<SmartInspect> raising;

		private readonly object sync = new object();
		private readonly List<Session> sessions = new List<Session>();
		private volatile FileTarget[] targets = new FileTarget[0];
		private string connections = string.Empty;
		private volatile bool disposed;

		public SmartInspect(string appName) { AppName = appName; }

		public string AppName { get; set; }
		public Level Level { get; set; } = Level.Debug;
		// The level of the log calls that pass none.
		public Level DefaultLevel { get; set; } = Level.Message;
		public ClockResolution Resolution { get; set; }
		public bool Enabled { get; set; }

		public event LogEntryEventHandler LogEntry;

		// Setting it closes the files of the former connections and opens those of the new ones.
		// A file that no other instance has open is started anew unless append=true. A file that
		// cannot be opened is left out.
		public string Connections
		{
			get { return connections; }
			set
			{
				lock (sync)
				{
					if (disposed)
					{
						return;
					}
					foreach (FileTarget target in targets)
					{
						target.Release();
					}
					List<FileTarget> opened = new List<FileTarget>();
					foreach (KeyValuePair<string, Dictionary<string, string>> connection in Parse(value ?? string.Empty))
					{
						string fileName, append, maxSize;
						if (connection.Key != "file" || !connection.Value.TryGetValue("filename", out fileName) || fileName.Length == 0)
						{
							continue;
						}
						// The program builds Windows paths ("Traces\x.sil"); here they name folders.
						fileName = Path.DirectorySeparatorChar == '/' ? fileName.Replace('\\', '/') : fileName;
						connection.Value.TryGetValue("append", out append);
						connection.Value.TryGetValue("maxsize", out maxSize);
						long.TryParse(maxSize, NumberStyles.Integer, CultureInfo.InvariantCulture, out long kilobytes);
						try
						{
							opened.Add(FileTarget.Acquire(Path.GetFullPath(fileName), string.Equals(append, "true", StringComparison.OrdinalIgnoreCase), kilobytes * 1024));
						}
						catch (Exception) { }
					}
					targets = opened.ToArray();
					connections = value;
				}
			}
		}

		public Session AddSession(string sessionName)
		{
			Session session = new Session(this, sessionName);
			lock (sync)
			{
				sessions.Add(session);
			}
			return session;
		}

		public void Dispose()
		{
			lock (sync)
			{
				disposed = true;
				Enabled = false;
				foreach (FileTarget target in targets)
				{
					target.Release();
				}
				targets = new FileTarget[0];
			}
		}

		internal bool IsOn(Level level) => Enabled && !disposed && level >= Level;

		// Writes the entry to every file, then raises LogEntry.
		internal void Process(LogEntry entry, Level level)
		{
			StringBuilder line = new StringBuilder();
			line.Append(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)).Append('\t')
				.Append(entry.SessionName).Append('\t').Append(level).Append('\t').Append(entry.LogEntryType).Append('\t');
			AppendLines(line, entry.Title, true);
			if (!string.IsNullOrEmpty(entry.Data))
			{
				AppendLines(line, entry.Data, false);
			}
			string text = line.ToString();
			foreach (FileTarget target in targets)
			{
				target.Write(text);
			}

			LogEntryEventHandler handler = LogEntry;
			raising = raising ?? new List<SmartInspect>();
			if (handler == null || raising.Contains(this))
			{
				return;
			}
			raising.Add(this);
			try
			{
				handler(this, new LogEntryEventArgs(entry));
			}
			finally
			{
				raising.Remove(this);
			}
		}

		// One file shared by all the sessions of this instance: it is started anew when this
		// instance alone writes it and has only this session. Otherwise the entries of the other
		// writers must stay, so a marker line tells where the session cleared its view.
		internal void Clear(Session session, string sessionName)
		{
			lock (sync)
			{
				bool sole = sessions.Count == 1 && sessions[0] == session;
				foreach (FileTarget target in targets)
				{
					if (!sole || !target.TruncateIfSole())
					{
						target.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "\t" + sessionName + "\tControl\tClearAll\t(the entries of this session above are cleared)" + Environment.NewLine);
					}
				}
			}
		}

		// Each line of the text becomes a line of the file, indented with "    | " except a title's
		// first line, which follows the columns already in the builder.
		private static void AppendLines(StringBuilder builder, string text, bool title)
		{
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				builder.Append(i == 0 && title ? "" : "    | ").Append(lines[i]).AppendLine();
			}
		}

		private static readonly Regex ConnectionPattern = new Regex(@"(\w+)\s*\(((?:[^()""]|""(?:[^""]|"""")*"")*)\)");
		private static readonly Regex OptionPattern = new Regex(@"([\w.]+)\s*=\s*(""(?:[^""]|"""")*""|[^,]*)");

		// "file(filename="a b.sil", maxsize=20480, append=false), pipe(reconnect=true)" gives
		// one (protocol, options) pair per connection. Values may be quoted ("" inside quotes is a
		// quote); anything between connections is skipped.
		private static List<KeyValuePair<string, Dictionary<string, string>>> Parse(string text)
		{
			List<KeyValuePair<string, Dictionary<string, string>>> result = new List<KeyValuePair<string, Dictionary<string, string>>>();
			foreach (Match connection in ConnectionPattern.Matches(text))
			{
				Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (Match option in OptionPattern.Matches(connection.Groups[2].Value))
				{
					string value = option.Groups[2].Value.Trim();
					options[option.Groups[1].Value] = value.StartsWith("\"") ? value.Substring(1, value.Length - 2).Replace("\"\"", "\"") : value;
				}
				result.Add(new KeyValuePair<string, Dictionary<string, string>>(connection.Groups[1].Value.ToLowerInvariant(), options));
			}
			return result;
		}
	}

	// One open trace file, shared by every instance whose connections name it, and closed when the
	// last of them lets go. Past maxsize the file is moved to "<name>.1" (replacing the former
	// one) and started anew.
	internal sealed class FileTarget
	{
		private static readonly Dictionary<string, FileTarget> Open = new Dictionary<string, FileTarget>();

		private readonly string path;
		private readonly long maxBytes;
		private StreamWriter writer;
		private int users;

		private FileTarget(string path, long maxBytes)
		{
			this.path = path;
			this.maxBytes = maxBytes;
		}

		internal static FileTarget Acquire(string path, bool append, long maxBytes)
		{
			lock (Open)
			{
				FileTarget target;
				if (!Open.TryGetValue(path, out target))
				{
					target = new FileTarget(path, maxBytes);
					target.OpenWriter(append);
					Open[path] = target;
				}
				target.users++;
				return target;
			}
		}

		internal void Release()
		{
			lock (Open)
			{
				if (--users > 0)
				{
					return;
				}
				Open.Remove(path);
				lock (this)
				{
					try
					{
						writer.Dispose();
					}
					catch (Exception) { }
					writer = null;
				}
			}
		}

		internal bool TruncateIfSole()
		{
			lock (Open)
			{
				if (users != 1)
				{
					return false;
				}
				lock (this)
				{
					try
					{
						writer.Flush();
						writer.BaseStream.SetLength(0);
						writer.BaseStream.Seek(0, SeekOrigin.Begin);
					}
					catch (Exception) { }
				}
				return true;
			}
		}

		internal void Write(string text)
		{
			lock (this)
			{
				try
				{
					if (writer == null)
					{
						return;
					}
					writer.Write(text);
					writer.Flush();
					if (maxBytes > 0 && writer.BaseStream.Length > maxBytes)
					{
						writer.Dispose();
						writer = null;
						try
						{
							File.Delete(path + ".1");
							File.Move(path, path + ".1");
						}
						finally
						{
							OpenWriter(false);
						}
					}
				}
				catch (Exception) { }
			}
		}

		private void OpenWriter(bool append)
		{
			string folder = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(folder))
			{
				Directory.CreateDirectory(folder);
			}
			FileStream stream = new FileStream(path, append ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
			stream.Seek(0, SeekOrigin.End);
			writer = new StreamWriter(stream, new UTF8Encoding(false));
		}
	}
}
