using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using SCHEMA.Commons.Logging;
using SCHEMA.Commons.Configuration;
using SCHEMA.ST4.Server.Host;
using SCHEMA.ST4.Index.Server;
using SCHEMA.ST4.Index.Core.Client;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
	public class Host : MarshalByRefObject
	{
		public static void StartServer(bool readOnly)
		{
			// A second call while a client exists does nothing, and the readOnly argument of that
			// call is ignored.
			if(client == null)
			{
				// Register the main brefcasse server object in the inproc channel
				isReadOnly = readOnly;
				if(Client.Client.IsInitialized)
				{
					// A client that was already set up in this appdomain is reused, and the
					// configuration load and start below are skipped.
					client = Client.Client.CreateInstance(null);
				}
				else
				{
					// There is no client in this appdomain, that means this was not started by the console...
					// ...because the client is initialized first in Main, after chdir.
					// So we start our own instance.
					// Please note: that this can never happen if the call to StartServer happens in the main thread,
					// because Main is the first function in the thread after chdir.
					ItemsInformation items = (ItemsInformation)ConfigReader.GetConfig(typeof(Host).Assembly, "parameters/support");

					string conffile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ST4.Index.Core.dll.config");
					Log.Debug(typeof(Host), "Using configuration file {0}", conffile);

					client = SCHEMA.ST4.Index.Core.Client.Client.CreateInstance(items);

					Processor p = client.Processor;
					p.Load();

					// get the handle to item factory cachewatch
					SCHEMA.ST4.Index.Server.IQueryProcessor c = p.ItemsInformation.ItemsFactory.CreateQueryProcessor(p);
					// Hack to avoid double-init of connection... should have a decent interface for this
					MethodInfo info = typeof(Connection).GetMethod("InitConnection", BindingFlags.NonPublic | BindingFlags.Static);
					if(info == null)
					{
						IndexCoreAssertion exc =  new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0036, new string[0]);
						Logger.Log(typeof(Host), exc);
						throw exc;
					}
					info.Invoke(null, new object[]{c});

					p.ItemsInformation.ItemsFactory.Prepare(p.ItemsInformation);
					// The client is started only when both the configuration and the caller allow
					// writing.
					if(!items.IndexServerInReadOnlyMode && (!readOnly))
					{
						client.Start();
					}
				}
			}
			else
				// Host already started, trouble...
				return;
		}

		public static void StopServer()
		{
			// stop brefcasse server
			if(client != null)
			{
				// This mirrors the start condition only through the caller's flag, so a client
				// made read-only by configuration still gets Stop.
				if(!isReadOnly)
				{
					client.Stop();
				}
				client.Dispose();
				client = null;
			}
		}

		private static SCHEMA.ST4.Index.Core.Client.Client client = null;
		private static bool isReadOnly = true;
	}
}
