using System;
using System.IO;

namespace SCHEMA.ST4.Index.Core
{
    /// <summary>
    /// Represents the base class for new introduced IndexServer commands.
    /// </summary>
    public abstract class CommandEntry
    {
        /// <summary>
        /// The command shorcut used on the IndexServer command line.
        /// </summary>
        public readonly string CommandShortcut = null;

        /// <summary>
        /// The full command name.
        /// </summary>
        public readonly string FullCommandName = null;

        /// <summary>
        /// Initializes a new instance of the CommandEntry class.
        /// </summary>
        /// <param name="commandShortcut">The command shorcut used on the IndexServer command line.</param>
        /// <param name="fullCommandName">The full command name.</param>
        public CommandEntry(string commandShortcut, string fullCommandName)
        {
            // The two names are stored as given, with no check for null or duplicates. Derived
            // classes decide which value goes in which field.
            this.CommandShortcut = commandShortcut;
            this.FullCommandName = fullCommandName;
        }

        /// <summary>
        /// The description of the command, only used for display.
        /// </summary>
        public abstract string CommandDescription { get; }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        /// <param name="param">Parameters to be used by the execution method.</param>
        /// <param name="writer">The StreamWriter used for command output.</param>
        public abstract void Execute(object param, StreamWriter writer);

        /// <summary>
        /// Processes the command line parameters for the current command.
        /// </summary>
        /// <param name="args">The command line parameters.</param>
        /// <param name="currentPosition">The current parameter position in the specified array.</param>
        /// <param name="commands">A reference to a collection of IndexServer commands.</param>
        public abstract int ProcessParameter(string[] args, int currentPosition, InitCommands commands);
    }
}
