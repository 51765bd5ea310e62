// Stand-in for the exception and logging types of the Siemens.Automation.ST4.Commons assembly:
// keyed exceptions whose messages come from the resources of the assembly that declares them.
using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;

namespace Siemens.Automation.ST4.Commons.Logging
{
	public enum StExceptionLevel
	{
		Error,
	}

	/// <summary>
	/// Exception carrying a resource key, a severity level and a table of further knowledge.
	/// </summary>
	[Serializable]
	public class StException : Exception
	{
		private string key;
		private string message;
		private StExceptionLevel level;
		private IDictionary knowledge = new Hashtable();

		public StException() { }

		public StException(string key) : base(key) { this.key = key; }

		public StException(string key, Exception innerException) : base(key, innerException) { this.key = key; }

		protected StException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			key = info.GetString("key");
			message = info.GetString("text");
			level = (StExceptionLevel)info.GetInt32("level");
			knowledge = (IDictionary)info.GetValue("knowledge", typeof(Hashtable));
		}

		protected void Init(string message, StExceptionLevel level)
		{
			this.message = message;
			this.level = level;
		}

		public IDictionary Knowledge { get { return knowledge; } }

		public virtual string Key { get { return key; } }

		public virtual string Severity { get { return level.ToString(); } }

		public override string Message { get { return message ?? base.Message; } }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("key", key);
			info.AddValue("text", message);
			info.AddValue("level", (int)level);
			info.AddValue("knowledge", new Hashtable(knowledge));
		}
	}

	/// <summary>
	/// Writes an exception to the log with its key and severity.
	/// </summary>
	public static class Logger
	{
		public static void Log(Type type, Exception ex)
		{
			StException st = ex as StException;
			if (st != null)
				SCHEMA.Commons.Logging.Log.Error(type, "{0} {1}: {2}", st.Severity, st.Key, st.Message);
			else
				SCHEMA.Commons.Logging.Log.Error(type, ex);
		}
	}

	/// <summary>
	/// Reads exception texts from the resources of an assembly; the assembly's ProjectExceptions
	/// class names their base name.
	/// </summary>
	public static class ResourceService
	{
		public static string GetExceptionResource(Assembly assembly, string key, params string[] args)
		{
			ResourceManager manager = null;
			foreach (Type type in assembly.GetTypes())
			{
				if (type.Name != "ProjectExceptions") continue;
				PropertyInfo property = type.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (property != null) manager = (ResourceManager)property.GetValue(null, null);
				break;
			}
			string text = manager == null ? null : manager.GetString(key);
			if (text == null) return null;
			// %1 is the first argument; higher numbers are replaced first so %1 does not eat %10.
			for (int i = (args == null ? 0 : args.Length); i > 0; i--)
				text = text.Replace("%" + i, args[i - 1]);
			return text;
		}
	}
}
