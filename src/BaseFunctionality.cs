using System;
using System.Resources;
using SCHEMA.Commons.Logging;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.ST4.Index.Core.ProjectExceptions;

namespace SCHEMA.ST4.Index.Core
{
    /// <summary>
    /// This class is a base class for own functionality.
    /// </summary>
    public abstract class BaseFunctionality
    {
        /// <summary>
        /// The start time of the current action
        /// </summary>
        private DateTime start;

        /// <summary>
        /// The resource manager for message translation.
        /// </summary>
        protected ResourceManager resourceManager = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseFunctionality"/> class.
        /// </summary>
        public BaseFunctionality()
        {
            // The message table is looked up by the subclass namespace plus ".Messages". A
            // subclass in namespace A.B needs a resource named "A.B.Messages" in its own assembly.
            resourceManager = new ResourceManager(this.GetType().Namespace + ".Messages", this.GetType().Assembly);
        }

        /// <summary>
        /// Called when [start action].
        /// </summary>
        /// <param name="key">The key.</param>
        protected virtual void startAction(string key)
        {
            this.start = DateTime.Now;
            // The start time is stored per instance, so one object can only time one action at a
            // time.
            Log.Info(this.getMessageString(key + "_start", this.start));
        }

        /// <summary>
        /// Called when [end action].
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="success">if set to <c>true</c> [success].</param>
        protected virtual void endAction(string key, bool success)
        {
            DateTime end = DateTime.Now;
            // The duration is measured from the last startAction. Without one it spans from
            // DateTime.MinValue.
            TimeSpan duration = end - start;
            Log.Info(this.getMessageString(key + "_end_" + (success ? "ok" : "failed"), end, duration));
        }

        /// <summary>
        /// Gets the message string.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="parameters">The parameters.</param>
        protected virtual string getMessageString(string key, params object[] parameters)
        {
            if (this.resourceManager == null || key == null)
            {
                IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0003);
                Logger.Log(this.GetType(), ex);
            }
            // The parameters are substituted with String.Format. A resource text with more
            // placeholders than supplied arguments throws a FormatException. Literal braces in the
            // text must be written doubled.
            return String.Format(this.resourceManager.GetString(key), parameters);
        }
    }
}
