using System;
using System.IO;
using SCHEMA.ST4.Index.Core;
using SCHEMA.ST4.Index.Core.Client;

namespace SCHEMA.ST4.Index
{
	/// <summary>
	/// The initial build: the whole tree from the repository's root node goes into the index, and
	/// the last indexed version is left at the newest version the build stored.
	/// </summary>
	public class InitCommand : BaseCommandEntry
	{
		public InitCommand(ItemsInformation information)
			: base(information, "init", "i", "initdescription")
		{
		}

		public override void Execute(object param, StreamWriter writer)
		{
			startAction("init");
			bool success = false;
			try
			{
				Client client = Client.CreateInstance(information);
				client.Processor.InitLauf = true;
				client.Start();
				client.BuildNewTree(writer);
				client.Processor.LastIndexedVerson = information.MaxVersion;
				client.Processor.insertInDb();
				success = true;
			}
			finally
			{
				endAction("init", success);
			}
		}

		public override int ProcessParameter(string[] args, int currentPosition, InitCommands commands)
		{
			commands.Add(this, null);
			return currentPosition;
		}
	}
}
