using System;
using System.Collections.Specialized;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Security;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.ST4.Server.Host;
using SCHEMA.ST4.Index.Core.ProjectExceptions;

namespace SCHEMA.ST4.Index.Core
{
    public class IndexServerLogin : IUserService
    {
        public Principal AuthenticateUser(string username, string password)
        {
            return new Principal("IndexServer", "IndexServer", new string[] { "ADMINS", "Users" });
        }

        public void Init(NameValueCollection config)
        {
        }
       
    }
}
