/*
 * Collects commands together with their parameters, and in Run executes them in the order they
 * were added, each writing to the same writer.
 */
using System.Collections;
using System.IO;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
    /// <summary>
    /// Used to mark methods that will be processed prior to the entry number 
    /// of the indexing service is entered in the database(and indexing process
    /// starts).
    /// </summary>
    public class InitCommands
    {
        ArrayList commands;
        public InitCommands()
        {
            this.commands = new ArrayList();
        }

        public void Add(CommandEntry command, object parameter)
        {
            // A null command is logged and thrown as an assertion; a null parameter is accepted
            // and passed on as it is.
            if (command == null)
            {
                IndexCoreAssertion exception = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0041);
                Logger.Log(GetType(), exception);
                throw exception;
            }
            this.commands.Add(new runCommand(command, parameter));
        }

        public void Run(StreamWriter writer)
        {
            foreach (runCommand me in this.commands)
                me.Execute(writer);
        }
        /// <summary>
        /// Pairs one command with the parameter it is to run with.
        /// </summary>
        private struct runCommand
        {
            private CommandEntry command;
            private object parameter;
            public runCommand(CommandEntry command, object parameter)
            {
                this.command = command;
                this.parameter = parameter;
            }
            public void Execute(StreamWriter writer)
            {
                this.command.Execute(this.parameter, writer);
            }
        }
    }
}
