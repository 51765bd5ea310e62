using System;
using System.IO;
using SCHEMA.Commons.Configuration;
using SCHEMA.ST4.Index.Core;
using SCHEMA.ST4.Index.Core.Client;

namespace SCHEMA.ST4.Index
{
	/// <summary>
	/// The index server program. Without arguments it runs the server until Enter or the end of
	/// input; with arguments it runs the named commands and exits.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// The option that sends the SQL of the commands to a script file instead of the database.
		/// </summary>
		public const string ScriptOption = "--script";

		public static int Main(string[] args)
		{
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			if (args.Length == 0)
			{
				Host.StartServer(false);
				Console.ReadLine();
				Host.StopServer();
				return 0;
			}

			ItemsInformation information = (ItemsInformation)ConfigReader.GetConfig(typeof(Host).Assembly, "parameters/support");
			Client client = Client.CreateInstance(information);
			CommandEntries commands = new CommandEntries();
			commands.Add(new InitCommand(information));
			if (information.InitToolPlugins != null)
				foreach (CommandEntry plugin in information.InitToolPlugins)
					commands.Add(plugin);
			information.ItemsFactory.ProcessCommands(commands);

			InitCommands run = new InitCommands();
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == ScriptOption && i + 1 < args.Length)
				{
					Client.Writer = new StreamWriter(args[++i]);
					continue;
				}
				CommandEntry entry = commands[args[i]];
				if (entry == null)
				{
					Console.Error.WriteLine("Unknown argument {0}. Usage: IndexServer [{1} file] command...", args[i], ScriptOption);
					foreach (CommandEntry command in commands)
						Console.Error.WriteLine("  {0,-4} {1,-12} {2}", command.CommandShortcut, command.FullCommandName, command.CommandDescription);
					client.Dispose();
					return 1;
				}
				i = entry.ProcessParameter(args, i, run);
			}
			run.Run(Client.Writer);
			if (Client.Writer != null)
				Client.Writer.Close();
			client.Dispose();
			return 0;
		}
	}
}
