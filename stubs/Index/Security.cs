// Stand-in for the application server's security and view types (SCHEMA.ST4.Core.Security,
// SCHEMA.ST4.Core.Views) that the index server implements or names.
using System.Collections.Specialized;

namespace SCHEMA.ST4.Core.Security
{
	/// <summary>
	/// An authenticated user with its full name and groups.
	/// </summary>
	public class Principal
	{
		public readonly string Name;
		public readonly string FullName;
		public readonly string[] Groups;

		public Principal(string name, string fullName, string[] groups)
		{
			Name = name;
			FullName = fullName;
			Groups = groups;
		}
	}

	/// <summary>
	/// A service that checks user names and passwords.
	/// </summary>
	public interface IUserService
	{
		Principal AuthenticateUser(string username, string password);
		void Init(NameValueCollection config);
	}
}

namespace SCHEMA.ST4.Core.Views
{
	public class ViewObject
	{
		public class Data
		{
		}
	}

	public class ViewPackage
	{
	}
}
