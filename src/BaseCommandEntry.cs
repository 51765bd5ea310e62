using System;
using System.Resources;
using SCHEMA.Commons.Logging;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.ST4.Index.Core.ProjectExceptions;

namespace SCHEMA.ST4.Index.Core
{
    /// <summary>
    /// This class is a base class for own console commands.
    /// </summary>
    public abstract class BaseCommandEntry : CommandEntry
    {
        /// <summary>
        /// The resource manager for the assembly.
        /// </summary>
        protected ResourceManager resourceManager = null;

        /// <summary>
        /// The start time of the current action.
        /// </summary>
        protected DateTime start;

        /// <summary>
        /// The information object for the IndexServer.
        /// </summary>
        protected ItemsInformation information = null;

        /// <summary>
        /// The command description key.
        /// </summary>
        private string commandDescriptionKey = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseCommandEntry"/> class.
        /// </summary>
        /// <param name="information">The information object for the IndexServer.</param>
        /// <param name="fullCommandName">The full command name.</param>
        /// <param name="commandSchortcut">The command shorcut used on the IndexServer command line.</param>
        /// <param name="commandDescriptionKey">The command description key.</param>
        /// <param name="ressourceName">The full name of the ressource to be used.</param>
        public BaseCommandEntry(ItemsInformation information, string fullCommandName, string commandSchortcut, string commandDescriptionKey, string ressourceName)
            : this(information, fullCommandName, commandSchortcut)
        {
            // The resource name is resolved against the assembly of the concrete subclass, not
            // this base assembly. Each command's message table must therefore ship with the
            // assembly that defines the command.
            this.resourceManager = new ResourceManager(ressourceName, this.GetType().Assembly);
            this.commandDescriptionKey = commandDescriptionKey;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseCommandEntry"/> class.
        /// </summary>
        /// <param name="information">The information object for the IndexServer.</param>
        /// <param name="fullCommandName">The full command name.</param>
        /// <param name="commandSchortcut">The command shorcut used on the IndexServer command line.</param>
        /// <param name="commandDescriptionKey">The command description key.</param>
        public BaseCommandEntry(ItemsInformation information, string fullCommandName, string commandSchortcut, string commandDescriptionKey)
            : this(information, fullCommandName, commandSchortcut, commandDescriptionKey, "SCHEMA.ST4.Index.Messages")
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseCommandEntry"/> class.
        /// </summary>
        /// <param name="information">The information object for the IndexServer.</param>
        /// <param name="fullCommandName">The full command name.</param>
        /// <param name="commandSchortcut">The command shorcut used on the IndexServer command line.</param>
        public BaseCommandEntry(ItemsInformation information, string fullCommandName, string commandSchortcut)
            : base(commandSchortcut, fullCommandName)
        {
            // Every constructor chain ends here, so no command can be built without an information
            // object. The assertion is logged before it is thrown, so the failure appears in the
            // log even if the caller swallows it.
            if (information == null)
            {
                IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0002);
                Logger.Log(this.GetType(), ex);
                throw ex;
            }
            this.information = information;
        }

        /// <summary>
        /// The description of the command.
        /// </summary>
        public override string CommandDescription
        {
            get
            {
                // Commands built without a description key report a null description rather than
                // looking up a resource.
                return this.commandDescriptionKey != null ? this.getMessageString(this.commandDescriptionKey) : null;
            }
        }

        /// <summary>
        /// Gets the message string from the resource manager.
        /// </summary>
        /// <param name="key">The key.</param>
        protected virtual string getMessageString(string key)
        {
            if (this.resourceManager == null || key == null)
            {
                IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0001);
                Logger.Log(this.GetType(), ex);
                throw ex;
            }
            // ResourceManager.GetString returns null when the key is absent from the table.
            // Callers that log the result then pass a null format.
            return this.resourceManager.GetString(key);
        }

        /// <summary>
        /// Called when [start action].
        /// </summary>
        /// <param name="key">The key.</param>
        protected virtual void startAction(string key)
        {
            // The start time is kept in a field so that endAction can compute the duration. Calls
            // on one instance must therefore alternate start and end, without overlapping actions.
            this.start = DateTime.Now;
            Log.Info(this.getMessageString(key + "_start"), this.start);
        }

        /// <summary>
        /// Called when [end action].
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="success">if set to <c>true</c> [success].</param>
        protected virtual void endAction(string key, bool success)
        {
            DateTime end = DateTime.Now;
            // If endAction runs without a prior startAction, start is still DateTime.MinValue and
            // the duration becomes the whole time since year one.
            TimeSpan duration = end - start;
            // The resource key is built from a suffix. For key "rebuild" and success this reads
            // "rebuild_end_ok", otherwise "rebuild_end_failed". Both entries must exist. The
            // message receives the end time as argument 0 and the duration as argument 1.
            Log.Info(this.getMessageString(key + "_end_" + (success ? "ok" : "failed")), new object[] { end, duration });
        }
    }
}
