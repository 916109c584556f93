// Stand-in for the trace library: written from the program's calls, with only the members the
// program calls. A session names the entries it hands to its SmartInspect instance, which filters
// and writes them. No method throws into the caller.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Gurock.SmartInspect
{
	public class Session
	{
		private readonly SmartInspect parent;
		private readonly string name;

		internal Session(SmartInspect parent, string name)
		{
			this.parent = parent;
			this.name = name;
		}

		// Kept only: a text file shows no colours.
		public Color Color { get; set; }

		public void ClearAll()
		{
			try
			{
				if (parent.Enabled)
				{
					parent.Clear(this, name);
				}
			}
			catch (Exception) { }
		}

		public void EnterProcess(Level level, string processName) { Send(level, LogEntryType.EnterProcess, processName, null); }
		public void LeaveProcess(Level level, string processName) { Send(level, LogEntryType.LeaveProcess, processName, null); }
		public void EnterThread(Level level, string threadName) { Send(level, LogEntryType.EnterThread, threadName, null); }
		public void LeaveThread(Level level, string threadName) { Send(level, LogEntryType.LeaveThread, threadName, null); }
		public void EnterMethod(string methodName) { Send(parent.DefaultLevel, LogEntryType.EnterMethod, methodName, null); }
		public void EnterMethod(Level level, string methodName) { Send(level, LogEntryType.EnterMethod, methodName, null); }
		public void LeaveMethod(string methodName) { Send(parent.DefaultLevel, LogEntryType.LeaveMethod, methodName, null); }
		public void LeaveMethod(Level level, string methodName) { Send(level, LogEntryType.LeaveMethod, methodName, null); }

		public void LogMessage(string title) { Send(parent.DefaultLevel, LogEntryType.Message, title, null); }

		public void LogMessage(string title, params object[] args)
		{
			if (parent.IsOn(parent.DefaultLevel))
			{
				string text;
				try
				{
					text = string.Format(CultureInfo.InvariantCulture, title ?? string.Empty, args ?? new object[0]);
				}
				catch (Exception)
				{
					text = title;
				}
				Send(parent.DefaultLevel, LogEntryType.Message, text, null);
			}
		}

		public void LogVerbose(string title) { Send(parent.DefaultLevel, LogEntryType.Verbose, title, null); }

		public void LogException(string title, Exception exception)
		{
			Send(parent.DefaultLevel, LogEntryType.Error, title, () => exception == null ? null : exception.ToString());
		}

		// Variable values: the title is "name = value".
		public void LogString(Level level, string name, string value) { Value(level, name, value); }
		public void LogInt(Level level, string name, int value) { Value(level, name, value); }
		public void LogLong(Level level, string name, long value) { Value(level, name, value); }
		public void LogBool(Level level, string name, bool value) { Value(level, name, value); }
		public void LogDateTime(Level level, string name, DateTime value) { Value(level, name, value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); }
		public void LogValue(Level level, string name, object value) { Value(level, name, value); }

		// The data lists the object's type and its public instance properties.
		public void LogObject(Level level, string title, object instance)
		{
			Send(level, LogEntryType.Object, title, () =>
			{
				if (instance == null)
				{
					return "<null>";
				}
				StringBuilder text = new StringBuilder(instance.GetType().FullName);
				foreach (PropertyInfo property in instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
				{
					if (property.GetIndexParameters().Length == 0)
					{
						string value;
						try
						{
							value = Text(property.GetValue(instance, null));
						}
						catch (Exception ex)
						{
							value = "<" + (ex.InnerException ?? ex).GetType().Name + ">";
						}
						text.Append('\n').Append(property.Name).Append(" = ").Append(value);
					}
				}
				return text.ToString();
			});
		}

		public void LogCollection(Level level, string title, IEnumerable collection) { Send(level, LogEntryType.Text, title, () => Items(collection)); }
		public void LogArray(Level level, string title, Array array) { Send(level, LogEntryType.Text, title, () => Items(array)); }

		public void LogDictionary(Level level, string title, IDictionary dictionary)
		{
			Send(level, LogEntryType.Text, title, () =>
			{
				if (dictionary == null)
				{
					return "<null>";
				}
				List<string> lines = new List<string>();
				foreach (DictionaryEntry pair in dictionary)
				{
					lines.Add(Text(pair.Key) + " = " + Text(pair.Value));
				}
				return string.Join("\n", lines);
			});
		}

		/// <summary>
		/// In this stub the SQL gets the plain data viewer. SmartInspect shows it in its SQL source
		/// viewer.
		/// </summary>
		public void LogSql(Level level, string title, string source) { Send(level, LogEntryType.Sql, title, () => source); }
		public void LogText(Level level, string title, string text) { Send(level, LogEntryType.Text, title, () => text); }
		/// <summary>
		/// The id argument is ignored in this stub, and every source is sent with the Title or Data
		/// viewer. SmartInspect, unlike this stub, chooses the source viewer from the id.
		/// </summary>
		public void LogSource(Level level, string title, string source, SourceId id) { Send(level, LogEntryType.Source, title, () => source); }
		public void LogStringBuilder(Level level, string title, StringBuilder sb) { Send(level, LogEntryType.Text, title, () => sb == null ? "<null>" : sb.ToString()); }

		// The data is the column names, then one line per row, tab-separated.
		public void LogDataTable(Level level, string title, DataTable table)
		{
			Send(level, LogEntryType.Table, title, () =>
			{
				if (table == null)
				{
					return "<null>";
				}
				StringBuilder text = new StringBuilder();
				foreach (DataColumn column in table.Columns)
				{
					text.Append(column.Ordinal == 0 ? "" : "\t").Append(column.ColumnName);
				}
				foreach (DataRow row in table.Rows)
				{
					text.Append('\n');
					for (int i = 0; i < table.Columns.Count; i++)
					{
						text.Append(i == 0 ? "" : "\t").Append(Text(row[i]));
					}
				}
				return text.ToString();
			});
		}

		public void SendCustomLogEntry(Level level, string title, LogEntryType logEntryType, ViewerId viewerId, string data)
		{
			try
			{
				if (parent.IsOn(level))
				{
					parent.Process(new LogEntry(name, logEntryType, viewerId, title, data), level);
				}
			}
			catch (Exception) { }
		}

		private void Value(Level level, string name, object value)
		{
			if (parent.IsOn(level))
			{
				Send(level, LogEntryType.VariableValue, name + " = " + Text(value), null);
			}
		}

		// Builds the data only when the entry passes the filter. A collection changed by another
		// thread while it is read gives a note in place of the data.
		private void Send(Level level, LogEntryType type, string title, Func<string> data)
		{
			try
			{
				if (!parent.IsOn(level))
				{
					return;
				}
				string text = null;
				if (data != null)
				{
					try
					{
						text = data();
					}
					catch (Exception ex)
					{
						text = "<data not readable: " + ex.Message + ">";
					}
				}
				parent.Process(new LogEntry(name, type, text == null ? ViewerId.Title : ViewerId.Data, title, text), level);
			}
			catch (Exception) { }
		}

		private static string Items(IEnumerable items)
		{
			if (items == null)
			{
				return "<null>";
			}
			List<string> lines = new List<string>();
			foreach (object item in items)
			{
				lines.Add(Text(item));
			}
			return string.Join("\n", lines);
		}

		// A value whose ToString throws shows the exception's type.
		private static string Text(object value)
		{
			try
			{
				return value == null ? "<null>" : Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			catch (Exception ex)
			{
				return "<" + ex.GetType().Name + ">";
			}
		}
	}
}
