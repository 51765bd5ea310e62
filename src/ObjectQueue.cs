/*
 * Base for queues that feed ids to a processor. It holds the required processor and the callbacks
 * and events that subclasses raise while processing. A missing processor is logged and thrown from
 * the constructor. Event add and remove are synchronized on the instance, and the raise helpers
 * copy the delegate to a local before calling it.
 */
using System;
using System.Runtime.CompilerServices;
using SCHEMA.ST4.Core;

namespace SCHEMA.ST4.Index.Core
{
    public abstract class ObjectQueue
    {
        protected readonly Processor processor = null;
        public ObjectQueue(Processor processor)
        {
            if (processor == null)
            {
                ProjectExceptions.IndexCoreAssertion exception = new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0068);
                Siemens.Automation.ST4.Commons.Logging.Logger.Log(GetType(), exception);
                throw exception;
            }

            this.processor = processor;
        }
        public abstract void Start();
        public abstract void Stop();
        public abstract bool IsStarted { get; }
        public abstract void Process();
        public abstract void Add(Id obj);
        public abstract int Count { get; }
        /// <summary>
        /// Optional hooks that subclasses call around processing; they are plain public fields, so
        /// callers assign or combine them directly.
        /// </summary>
        public ChangeThreadState InitializeCurrentThread;
        public ChangeThreadState DeInitializeCurrentThread;
        private ProcessThreadQueueObject iNewObjectDelegate;
        public event ProcessThreadQueueObject NewObjectInQueue
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                iNewObjectDelegate += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                iNewObjectDelegate -= value;
            }
        }
        public ChangeThreadState QueueIsEmpty;
        protected void newObjectInQueue(object obj, int count)
        {
            ProcessThreadQueueObject handler = this.iNewObjectDelegate;
            // Only Id objects are forwarded; for anything else no event is raised.
            if (obj is Id)
                if (handler != null)
                    handler((Id)obj, count);
        }
        private ExceptionDelegate iExceptionDelegate;
        public event ExceptionDelegate ExceptionOccured
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                iExceptionDelegate += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                iExceptionDelegate -= value;
            }
        }
        protected void exceptionOccured(Exception ex)
        {
            ExceptionDelegate handler = this.iExceptionDelegate;
            if (handler != null)
                handler(ex);
        }
    }
}
