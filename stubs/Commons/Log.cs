// Stand-in for the logging facade of the SCHEMA.Commons assembly: writes each entry through
// System.Diagnostics.Trace with its level and source type.
using System;
using System.Diagnostics;

namespace SCHEMA.Commons.Logging
{
	/// <summary>
	/// Static log: every entry goes to the trace listeners as "LEVEL [type] message".
	/// </summary>
	public static class Log
	{
		public static void Debug(string format, params object[] args) { write("DEBUG", null, format, args); }
		public static void Debug(Type type, string format, params object[] args) { write("DEBUG", type, format, args); }
		public static void Info(string format, params object[] args) { write("INFO", null, format, args); }
		public static void Info(Type type, string format, params object[] args) { write("INFO", type, format, args); }
		public static void Warn(string format, params object[] args) { write("WARN", null, format, args); }
		public static void Warn(Type type, string format, params object[] args) { write("WARN", type, format, args); }
		public static void Error(string format, params object[] args) { write("ERROR", null, format, args); }
		public static void Error(Type type, string format, params object[] args) { write("ERROR", type, format, args); }
		public static void Error(Exception ex) { write("ERROR", null, "{0}", new object[] { ex }); }
		public static void Error(Type type, Exception ex) { write("ERROR", type, "{0}", new object[] { ex }); }

		private static void write(string level, Type type, string format, object[] args)
		{
			string message = format;
			if (args != null && args.Length > 0)
			{
				try { message = string.Format(format ?? string.Empty, args); }
				catch (FormatException) { message = format + " " + string.Join(" ", Array.ConvertAll(args, a => Convert.ToString(a))); }
			}
			Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, type == null ? "-" : type.FullName, message));
			Trace.Flush();
		}
	}
}
