using System;
using System.Collections.Specialized;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Security;
using SCHEMA.Commons.Configuration;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.ST4.Server.Host;
using SCHEMA.ST4.Index.Core.ProjectExceptions;

namespace SCHEMA.ST4.Index.Core
{
    public class IndexServerLogin : IUserService
    {
        /// <summary>
        /// The index server's configuration, which names the account it logs on with.
        /// </summary>
        private ItemsInformation information = null;

        public Principal AuthenticateUser(string username, string password)
        {
            // Only the configured user with its plain password is authenticated.
            if (information == null || information.User == null || information.Password == null
                || username != information.User || password != information.Password)
                return null;
            // Every authenticated login gets the same fixed principal with the ADMINS and Users
            // roles.
            return new Principal("IndexServer", "IndexServer", new string[] { "ADMINS", "Users" });
        }

        public void Init(NameValueCollection config)
        {
            // Until Init runs, information is null and every login is rejected.
            information = (ItemsInformation)ConfigReader.GetConfig(typeof(IndexServerLogin).Assembly, "parameters/support");
        }
       
    }
}
