// Stand-in for the SCHEMA.ST4.Index.Messages assembly: index server exceptions that carry an
// IS message key and its arguments.
using System;
using System.Runtime.Serialization;

namespace SCHEMA.ST4.Index.Messages
{
	/// <summary>
	/// Base of the keyed index exceptions; the message is the key followed by the arguments.
	/// </summary>
	[Serializable]
	public class IndexException : Exception
	{
		public readonly string Key;

		public IndexException(string key, params object[] args) : base(format(key, args)) { Key = key; }

		protected IndexException(SerializationInfo info, StreamingContext context) : base(info, context) { Key = info.GetString("key"); }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("key", Key);
		}

		private static string format(string key, object[] args)
		{
			if (args == null || args.Length == 0) return key;
			return key + ": " + string.Join(", ", Array.ConvertAll(args, a => Convert.ToString(a)));
		}
	}

	/// <summary>
	/// A configuration error of the index server.
	/// </summary>
	[Serializable]
	public class ConfigurationException : IndexException
	{
		public ConfigurationException(string key, params object[] args) : base(key, args) { }

		protected ConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
