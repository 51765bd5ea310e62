// Stand-in for the application server's exceptions (SCHEMA.ST4.Core.Exceptions): unknown or
// deleted objects, and threads used without a session.
using System;
using System.Runtime.Serialization;

namespace SCHEMA.ST4.Core.Exceptions
{
	/// <summary>
	/// The repository holds no object with the id.
	/// </summary>
	[Serializable]
	public class ObjectIdNotFoundException : Exception
	{
		public ObjectIdNotFoundException() : base("Object not found.") { }

		public ObjectIdNotFoundException(string message) : base(message) { }

		public ObjectIdNotFoundException(Id id) : base("Object with id " + id + " not found.") { }

		protected ObjectIdNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// The object with the id has been deleted.
	/// </summary>
	[Serializable]
	public class ObjectDeletedException : Exception
	{
		public ObjectDeletedException() : base("Object deleted.") { }

		public ObjectDeletedException(string message) : base(message) { }

		public ObjectDeletedException(Id id) : base("Object with id " + id + " has been deleted.") { }

		protected ObjectDeletedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// The calling thread is bound to no session.
	/// </summary>
	[Serializable]
	public class UninitThreadException : Exception
	{
		public UninitThreadException() : base("The thread is not bound to a session (Session.InitThread).") { }

		public UninitThreadException(string message) : base(message) { }

		protected UninitThreadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
