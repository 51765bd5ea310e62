/*
 * Keeps one process-wide connection to the ST4 application server and uses it to drive incremental
 * indexing. CreateInstance builds the single instance. Its constructor reuses or opens a session,
 * binds the thread queue's per-thread setup to that session and wires the processor's callbacks.
 * Start then runs the queue and, unless processor.InitLauf is set, a background thread that keeps
 * asking the server for ids changed since the last indexed version. Add sends each batch to the
 * type-filtered queue and to the custom plugins, or falls back to script checks, and stores the
 * reached version on the processor. Lock and Dispose count users, and the last Dispose stops
 * everything and logs out.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using SCHEMA.Commons.Logging;
using Siemens.Automation.ST4.Commons.Logging;

using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Client;
using SCHEMA.ST4.Core.Exceptions;
using SCHEMA.ST4.Core.Server;
using SCHEMA.ST4.Server.Host;

using SCHEMA.ST4.Index.Messages;
using SCHEMA.ST4.Index.Core.ProjectExceptions;

namespace SCHEMA.ST4.Index.Core.Client
{
    /// <summary>
    /// Summary description for Client.
    /// </summary>
    public class Client : IDisposable
    {
        /// <summary>
        /// The writer.
        /// </summary>
        public static StreamWriter Writer = null;

        /// <summary>
        /// Number of users registered through Lock; Dispose only tears down once this drops to zero
        /// or below. CreateInstance does not increment it.
        /// </summary>
        private int usageCount;
        /// <summary>
        /// The single shared instance returned by CreateInstance; reset to null in Dispose so a
        /// later CreateInstance builds a fresh client.
        /// </summary>
        private static Client client = null;
        /// <summary>
        /// Indexing engine created from the same ItemsInformation; it owns the last indexed version
        /// that the difference loop reads and advances.
        /// </summary>
        private Processor processor = null;

        /// <summary>
        /// Current server session; replaced by createNewConnection after connection failures and in
        /// Continue, so other members must read it fresh rather than cache it.
        /// </summary>
        private Session session = null;

        /// <summary>
        /// Worker queue of changed ids; its per-thread init and uninit delegates point at the
        /// current session and are rebound whenever the session is replaced.
        /// </summary>
        private ObjectQueue threadQueue = null;

        private ItemsInformation info = null;
        /// <summary>
        /// Background thread running indexDifference; aborted by Stop and Pause and recreated by
        /// Start and Continue.
        /// </summary>
        private Thread getDifferenceThread = null;

        /// <summary>
        /// Plain-text password, filled by obtainUserInfo either from configuration or by RSA
        /// decryption, and reused for every logon.
        /// </summary>
        private string password;

        private Schema schema = null;

        /// <summary>
        /// Object cache attached to the session by createNewConnection; invalidated with each batch
        /// of changed ids so later reads do not return stale objects.
        /// </summary>
        private IObjectCache myCache = null;

        private bool serverStopp = false;

        /// <summary>
        /// Sets the server stopp.
        /// </summary>
        /// <value>The server stopp.</value>
        public bool ServerStopp
        {
            set
            {
                this.serverStopp = value;
            }
        }

        /// <summary>
        /// Types to which the indexer is registered.
        /// </summary>
        private readonly Type[] indexServerRelevantTypes = new Type[] {
            typeof(ValuePrimitive), 
            typeof(Link), 
            typeof(Node), 
            typeof(DataValue), 
            typeof(DataValueUsers), 
            typeof(DataClass), 
            typeof(LinkClass)
        };

        /// <summary>
        /// An object for custom indexing.
        /// </summary>
        private SCHEMA.ST4.Index.Core.Custom.ScriptProcessor scriptProcessor = null;

        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        /// <param name="info"></param>
        public static Client CreateInstance(ItemsInformation info)
        {
            // Not synchronized: the instance is created only if none exists, and later calls
            // return the existing one and ignore their info argument.
            if (client == null)
                client = new Client(info);

            return client;
        }

        /// <summary>
        /// Gets a value indicating whether the client has been created.
        /// </summary>
        public static bool IsInitialized
        {
            get
            {
                return (client != null);
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="info"></param>
        private Client(ItemsInformation info)
        {
            // Usage starts at zero; callers are expected to call Lock for each use so that the
            // matching Dispose calls balance it.
            usageCount = 0;
            schema = null;

            serverStopp = false;

            if (info == null)
            {
                IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0004);
                Logger.Log(this.GetType(), ex);
            }

            this.info = info;

            try
            {
                // If the calling thread already runs inside an ST4 evaluation context, its session
                // is reused and no new logon happens below; an uninitialized thread raises
                // UninitThreadException, which is only logged.
                if (EvaluationContext.IsThreadInitialized)
                    session = EvaluationContext.CurrentContext.Session;
            }
            catch (UninitThreadException ex)
            {
                Log.Debug(this.GetType(), "Creating new session ", ex);
            }
                        
            // The queue is built around the processor, so the processor must exist before the
            // queue and before the session-dependent setup below.
            this.processor = Processor.CreateInstance(info);
            threadQueue = new IdsQueue(processor);

            try
            {
                // Hosted mode: with no existing session, the application server is started in this
                // process through remoting and a session is logged on directly against it.
                if (info.ApplicationServerHostDll && session == null)
                {
                    this.obtainUserInfo();
                    Log.Info(this.info.GetRowMessage("0100", this.GetType().Assembly.Location));
                    
                    //activate remoting
                    RemotingServer.Start(ServerMode.Remote);

                    //get connection and logon     
                    IConnection serverConnection = RemotingServer.CreateConnection();
                    // Session.InitConnection is called before new Session(), so the new session
                    // uses this connection.
                    Session.InitConnection(serverConnection);
                    this.session = new Session();

                    if (!session.Logon(this.info.User, password))
                    {
                        // The password is masked with asterisks so it never reaches the log.
                        Exception ex = new ConfigurationException("IS0008", new object[] { this.info.User, "***************" });
                        Log.Error(ex.Message);
                        throw ex;
                    }
                    
                }
                else if (this.info.User != null && session == null)
                {
                    this.obtainUserInfo();
                    Log.Info(this.info.GetRowMessage("0104", this.GetType().Assembly.Location));
                    this.session = createNewConnection();          
                }
                else if (session == null)
                {
                    // Neither an existing session, nor hosted mode, nor a configured user is
                    // available, so there is no way to reach the server.
                    throw new ConfigurationException("IS0014");
                }

                // All steps below need a logged-on session. Any exception thrown here is logged
                // at the end of the constructor and passed on, so CreateInstance keeps no client.
                this.schema = session.Schema;

                // Worker threads of the queue initialize and release ST4 thread state through the
                // session, since server objects need an initialized thread.
                threadQueue.InitializeCurrentThread = session.InitThread;
                threadQueue.DeInitializeCurrentThread = session.UninitThread;

                if (schema == null)
                    throw new ConfigurationException("IS0013");

                // The items information is prepared against the schema, so it needs a non-null
                // schema, which the check above ensures.
                info.Init(schema);

                // When the queue runs empty, rebuildIncrementel asks the processor for an
                // incremental rebuild.
                threadQueue.QueueIsEmpty = this.rebuildIncrementel;
                threadQueue.ExceptionOccured += processor.ExceptionOccured;

            }
            catch(Exception ex)
            {
                // Logged and rethrown unchanged, so a failed constructor leaves the static client
                // null.
                Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Start the thread queue.
        /// </summary>
        public void Start()
        {
            // Guard for a client whose construction did not set up the queue.
            if (threadQueue == null)
            {
                IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0005);
                Logger.Log(this.GetType(), ex);
                throw ex;
            }

            threadQueue.Start();

            // The difference thread is only started when processor.InitLauf is false, so the
            // background loop does not start during that run.
            if (!processor.InitLauf)
            {
                getDifferenceThread = new Thread(this.indexDifference);
                getDifferenceThread.Name = "GetDifferenceThread";
                getDifferenceThread.Start();
            }
        }

        /// <summary>
        /// Stop the thread queue
        /// </summary>
        public void Stop()
        {
            // Each shutdown step has its own try block, so a failed thread abort or queue stop
            // still lets the logout run.
            try
            {
                if (this.getDifferenceThread != null)
                    getDifferenceThread.Abort();
            }
            catch(Exception ex)
            {
                Log.Debug(ex.Message);
            }

            try
            {
                if (threadQueue != null)
                    threadQueue.Stop();
            }
            catch(Exception ex)
            {
                Log.Debug(ex.Message);
            }

            try
            {
                // Logs out through the raw connection with the security token, which does not need
                // the current thread to be initialized for ST4.
                ST4Session.Connection.Logout(ST4Session.SecurityToken);
            }
            catch(Exception ex)
            {
                Log.Debug(ex.Message);
            }
          
        }

        /// <summary>
        /// Pause the indexing without thread queue stopping
        /// </summary>
        public void Pause()
        {
            // Only the difference thread is aborted; the queue keeps running and can finish ids it
            // already holds.
            try
            {
                if (this.getDifferenceThread != null)
                    getDifferenceThread.Abort();

            }
            catch(Exception ex)
            {
                Log.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Continue the indexing
        /// </summary>
        public void Continue()
        {
            // Retries until a new session is created and the difference thread restarted, sleeping
            // GetDifferenceTimeout between attempts, so a Continue during a server outage blocks
            // the caller until the server is back.
            bool ok = false;
            while (!ok)
            {
                try
                {
                    try
                    {
                        // The old session is logged out and dropped first, and failures are
                        // ignored, because it may already be unusable after a Pause.
                        this.session.Logout();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex.Message);
                    }
                    finally
                    {
                        this.session = null;
                    }

                    this.session = createNewConnection();

                    getDifferenceThread = new Thread(this.indexDifference);
                    getDifferenceThread.Start();
                    getDifferenceThread.Name = "GetDifferenceThread";

                    ok = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    Thread.Sleep(processor.ItemsInformation.GetDifferenceTimeout);
                }
            }
        }

        /// <summary>
        /// Gets the processor.
        /// </summary>
        /// <value>The processor.</value>
        public Processor Processor
        {
            get
            {
                return this.processor;
            }
        }

        /// <summary>
        /// Adds ids from server to the Queue.
        /// </summary>
        /// <param name="lastStoredVersion">last stored version number</param>
        /// <returns>True, if something happen else False</returns>
        public bool Add(long lastStoredVersion)
        {
            // Return value for indexDifference: true means work was done and the loop should poll
            // again at once; false makes the loop sleep first.
            bool nextCall = false;

            Ids difference = null;
            try
            {
                // Version 0 means nothing was indexed yet; the request starts at version 1.
                if (lastStoredVersion == 0)
                    lastStoredVersion = 1;

                // Asks for changes from the stored version up to stored version plus
                // DifferenceCount, at most MaxObtaindedObjects ids; the version is passed by ref
                // so the server call can move it. Example: stored 1000 and DifferenceCount 500
                // request the range up to 1500.
                difference = session.Connection.GetDifference(session.SecurityToken, ref lastStoredVersion, lastStoredVersion + info.DifferenceCount, info.MaxObtaindedObjects);
                
            }
            catch (ObjectIdNotFoundException ex)
            {
                // A missing object id only counts an error on the performance monitor; the session
                // is kept and difference stays null.
                if (processor.PerformanceMonitor != null)
                    processor.PerformanceMonitor.ExceptionOccured();
                Log.Error(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                // created new session
                try
                {
                    // Any other failure is treated as a broken connection: the session is disposed
                    // and a new one created. If that also fails, the old session stays in place
                    // and the next call retries.
                    this.session.Dispose();
                }
                catch (Exception f)
                {
                    Log.Error(f.Message);
                }

                try
                {
                    this.session = createNewConnection();
                }
                catch (Exception f)
                {
                    Log.Error(f.Message);
                }
            }

            // A non-empty batch is indexed; otherwise scripts are checked if a script directory is
            // configured, and only without one does an empty batch move the version forward.
            if (difference != null && difference.Count > 0)
            {
                try
                {
                    // insert in queue
                    long before = DateTime.UtcNow.Ticks;
                    // Start of the whole batch; before is reset for each plugin, so the two
                    // timings differ.
                    long totalTime = before;

                    try
                    {
                        // With OnlyPlugins set, the queue is bypassed and only the custom plugins
                        // see the changes; the object cache is still invalidated for them.
                        if (!processor.ItemsInformation.OnlyPlugins)
                        {
                            // Invalidates the cache, queues the relevant ids and processes the
                            // queue; see addIdsToQueue.
                            this.addIdsToQueue(difference);
                            Log.Info("Time for standard initialisation in ms: " + (TimeSpan.FromTicks(DateTime.UtcNow.Ticks - before)).TotalMilliseconds);
                        }
                        else if (myCache != null)
                            myCache.Invalidate(difference);

                        // Custom plugins run after the standard queue step and also when
                        // OnlyPlugins is set.
                        if (processor.ItemsInformation.CustomPlugins != null)
                        {
                            try
                            {
                                // The plugins run on this thread, so it is initialized for ST4
                                // here and released in the finally below even if a plugin fails.
                                ST4Session.InitThread();
                            }
                            catch (Exception ex)
                            {
                                Log.Debug(this.GetType(), "Error by Init thread for custom scripts", ex);
                            }

                            try
                            {
                                // Each plugin in turn gets StartDifference, one IdChanged per id
                                // in the batch, then processor.insertInDb to write the records it
                                // collected into the link index, and finally EndDifference.
                                foreach (SCHEMA.ST4.Index.Core.Custom.ICustomIndexing plugin in processor.ItemsInformation.CustomPlugins)
                                {
                                    before = DateTime.UtcNow.Ticks;
                                    plugin.StartDifference(ST4Session, processor);

                                    foreach (Id id in difference)
                                    {
                                        plugin.IdChanged(id);
                                    }

                                    // Write records to link index
                                    processor.insertInDb();

                                    plugin.EndDifference();
                                    Log.Info("Time for Plugin in ms ( " + plugin.ToString() + " ) : " + (TimeSpan.FromTicks(DateTime.UtcNow.Ticks - before)).TotalMilliseconds);
                                }
                            }
                            finally
                            {
                                try
                                {
                                    ST4Session.UninitThread();
                                }
                                catch (Exception ex)
                                {
                                    Log.Debug(this.GetType(), "Error by UnInit thread for custom scripts", ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An indexing error is logged, and the version below is still stored, so
                        // this range is not fetched again.
                        Log.Error("Error by indexing of version " + lastStoredVersion + " Message:" + ex.Message, ex);
                    }

                    // Stores the version returned by GetDifference, so the next poll starts from
                    // there.
                    processor.LastIndexedVerson = lastStoredVersion;
                    nextCall = true;

                    Log.Info("Total time for indexing: " + (TimeSpan.FromTicks(DateTime.UtcNow.Ticks - totalTime)).TotalMilliseconds);
                }
                catch (Exception ex)
                {
                    // Only errors outside the inner try get here, such as from logging or timing;
                    // the version is then not advanced.
                    if (processor.PerformanceMonitor != null)
                        processor.PerformanceMonitor.ExceptionOccured();
                    Log.Error(ex.Message);
                }
            }
            else if (processor.ItemsInformation.ScriptDirectory != null)
            {
                // With no changes or a failed fetch, the script processor is created on first use
                // and checked for scripts to index; its result becomes the return value.
                try
                {
                    // test for scripts
                    if (scriptProcessor == null)
                        scriptProcessor = new Custom.ScriptProcessor(this, processor.ItemsInformation.ScriptDirectory, processor.ItemsInformation.IndexedScriptDirectory, processor.ItemsInformation.ScriptFilter);

                    try
                    {
                        // Script checks use server objects, so the thread is initialized here and
                        // always released in the finally block.
                        session.InitThread();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(this.GetType(), "InitThread for script", ex);
                    }
                   
                    nextCall = scriptProcessor.Check();
                    if (nextCall && processor.PerformanceMonitor != null)
                        processor.PerformanceMonitor.CustomScriptIndexed();
                }
                catch (Exception ex)
                {
                    if (processor.PerformanceMonitor != null)
                        processor.PerformanceMonitor.ExceptionOccured();
                    Log.Error(this.GetType(), "Scripting", ex);
                }
                finally
                {
                    try
                    {
                        session.UninitThread();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(this.GetType(), "UnInitThread for script", ex);
                    }
                }
            }
            else if (difference != null && difference.Count == 0)
            {
                // An empty range skips ahead only while the end of the range is below MaxVersion.
                // Example: stored 1000, DifferenceCount 500, MaxVersion 2000 gives 1500; with
                // MaxVersion 1200 the version stays at 1000.
                if (lastStoredVersion + info.DifferenceCount < info.MaxVersion) 
                    processor.LastIndexedVerson = lastStoredVersion + info.DifferenceCount;
            }

            return nextCall;
        }

        /// <summary>
        /// Main index loop.
        /// </summary>
        private void indexDifference()
        {
            // No sleep before the first fetch; afterwards sleep follows the last Add result.
            bool sleep = false;
            // Runs until the queue is stopped or Dispose clears it; Stop and Pause can also end it
            // by aborting the thread.
            while (this.threadQueue != null && threadQueue.IsStarted)
            {
                if (sleep)
                    Thread.Sleep(processor.ItemsInformation.GetDifferenceTimeout);
                
                // New differences are only fetched once the queue has no pending ids; otherwise
                // the loop repeats and sleep keeps its last value.
                if (threadQueue.Count == 0)
                {
                    Log.Debug("Start get difference for version {0}", processor.LastIndexedVerson);
                    sleep = !Add(processor.LastIndexedVerson);
                    Log.Debug("End get difference for version {0}", processor.LastIndexedVerson);
                }
            }
        }

        /// <summary>
        /// Converts the id's to nodes and adds this to queue.
        /// </summary>
        /// <param name="ids">the changed ids</param>
        private void addIdsToQueue(Ids ids)
        {
            if (ids == null)
            {
                IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0006);
                Logger.Log(this.GetType(), ex);
            }

            long before = DateTime.UtcNow.Ticks;

            // The cache is invalidated for every changed id before queuing, so worker threads load
            // current data.
            if (myCache != null)
                myCache.Invalidate(ids);

            foreach (Id id in ids)
            {
                // An id is queued if its owner type is one of the relevant types or derives from
                // one; the break stops it from being queued once per matching type.
                foreach (Type type in indexServerRelevantTypes)
                {
                    if (id.OwnerType.Equals(type) || id.OwnerType.IsSubclassOf(type))
                    {
                        threadQueue.Add(id);
                        break;
                    }
                }
            }
            Log.Info("Time for prepare ids for thread:{0}", ((TimeSpan.FromTicks(DateTime.UtcNow.Ticks - before)).TotalMilliseconds));
            // Counts every changed id in the batch, including ids that were not queued.
            this.processor.LastChangedObjectsCount = ids.Count;

            // Starts processing of the queued ids.
            threadQueue.Process();
        }

        /// <summary>
        /// Build new tree
        /// </summary>
        /// <param name="writer"></param>
        public void BuildNewTree(StreamWriter writer)
        {
            // A writer means only a marker line is written; without one the full tree build runs.
            if (writer == null)
                processor.CountNodes();

            if (writer == null)
            {
                if (processor.ItemsInformation.CustomPlugins != null)
                {
                    // Plugins get StartDifference before the build and EndDifference after it,
                    // without IdChanged calls, so they see the full build as one difference.
                    foreach (Custom.ICustomIndexing plugin in processor.ItemsInformation.CustomPlugins)
                    {
                        plugin.StartDifference(ST4Session, processor);
                    }
                }
                
                // Builds the index from the schema root node, so the schema must have been loaded
                // by the constructor.
                processor.BuildNewTree(schema.RootNode);

                if (processor.ItemsInformation.CustomPlugins != null)
                {
                    foreach (Custom.ICustomIndexing plugin in processor.ItemsInformation.CustomPlugins)
                    {
                        plugin.EndDifference();
                    }
                }

                // Link statistics are disposed once the full build is done.
                processor.LinksStatistics.Dispose();
            }
            else
                writer.WriteLine("-- initialize index server");
        }

        /// <summary>
        /// Creates a new session.
        /// </summary>
        private Session createNewConnection()
        {
            // Locked on the instance, the same lock Lock and Dispose use, so a reconnect does not
            // run alongside a Dispose or usage change.
            lock (this)
            {
                if (this.info.ApplicationServerAssembly == null || this.info.ApplicationServerClass == null)
                {
                    Exception ex = new ConfigurationException("IS0005");
                    Log.Error(ex.Message);
                    throw ex;
                }

                Connection serverConnection = null;
                ObjectHandle objectHandle = null;

                // Versuche ein Connection-Object des ApplicationServers zu bekommen
                try
                {
                    // Creates the connection class by assembly and type name from configuration;
                    // the handle is unwrapped below and must be a Connection.
                    objectHandle = Activator.CreateInstance(info.ApplicationServerAssembly, info.ApplicationServerClass);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                    throw ex;
                }

                if (objectHandle == null || (serverConnection = objectHandle.Unwrap() as Connection) == null)
                {
                    Exception ex = new ConfigurationException("IS0006", new object[] { this.info.ApplicationServerClass, this.info.ApplicationServerAssembly });
                    Log.Error(ex.Message);
                    throw ex;
                }

                try
                {
                    // Thread state of the old session is released on this thread before the new
                    // connection is installed.
                    if (session != null)
                        session.UninitThread();
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }

                Session.InitConnection(serverConnection);

                session = new Session();
                // A failed logon throws, and the previous session reference is already replaced at
                // this point.
                if (!session.Logon(this.info.User, password))
                {
                    Exception ex = new ConfigurationException("IS0008", new object[] { this.info.User, "***************" });
                    Log.Error(ex.Message);
                    throw ex;
                }

                // Each new session gets a new cache built with the configured fetch setting, and
                // addIdsToQueue invalidates this cache.
                myCache = new ClientCache(this, this.info.Fetch);
                session.ObjectCache = myCache;
            
                // keep client session alive
                System.Runtime.Remoting.Lifetime.ClientSponsor cs = new System.Runtime.Remoting.Lifetime.ClientSponsor(new TimeSpan(5,0,0));
                // Registers a sponsor with a renewal time of five hours on the remote connection's
                // lease, so the remoting lifetime service keeps renewing the connection while the
                // client is idle.
                System.Runtime.Remoting.Lifetime.ILease lease = (System.Runtime.Remoting.Lifetime.ILease)serverConnection.GetLifetimeService();
                lease.Register(cs);

                if (threadQueue != null)
                {
                    // Points the queue's per-thread hooks at the new session; without this, worker
                    // threads would keep initializing against the replaced one.
                    threadQueue.InitializeCurrentThread = session.InitThread;
                    threadQueue.DeInitializeCurrentThread = session.UninitThread;
                }

                return session;
            }
        }

        /// <summary>
        /// Rebuilds incremental.
        /// </summary>
        private void rebuildIncrementel()
        {
            if (processor == null)
            {
                IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0007);
                Logger.Log(this.GetType(), ex);
            }

            try
            {
                // Called when the queue runs empty; failures are logged and not passed back to the
                // queue.
                processor.RebuildIncrementel();
            }
            catch (Exception ex)
            {
                Log.Error("Can't rebuild index incrementel. " + ex.Message);
            }
        }

        /// <summary>
        /// and do finish. 
        /// </summary>
        /// <remarks>
        /// Stops the queue for server and client.
        /// </remarks>
        public void Dispose()
        {
            // one user don't want to use client
            lock (this)
            {
                // Reference counting: teardown only happens when this call brings the count to
                // zero or below. Example: after two Lock calls the first Dispose leaves 1 and
                // returns, and the second runs the teardown.
                if (--usageCount > 0)
                    return;

                try
                {
                    if (client != null)
                    {
                        // Stop aborts the difference thread and stops the queue; clearing client
                        // lets CreateInstance build a new instance later.
                        Stop();
                        client = null;
                        
                        // Only hosted mode started an in-process remoting server, so only then is
                        // it stopped.
                        if (info.ApplicationServerHostDll)
                            RemotingServer.Stop();
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex.Message);
                }

                processor = null;
                this.threadQueue = null;

                if (session != null)
                {
                    try
                    {
                        // Logs out through the session when the thread has ST4 state, otherwise
                        // through the connection with the token; if that fails, the session is
                        // disposed instead.
                        if (EvaluationContext.IsThreadInitialized)
                            session.Logout();
                        else
                            session.Connection.Logout(session.SecurityToken);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex.Message);
                        try
                        {
                            session.Dispose();
                        }
                        catch(Exception exSession)
                        {
                            Log.Debug(exSession.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Obtains user name and password
        /// </summary>
        private void obtainUserInfo()
        {
            // A user name and at least one of plain or encrypted password are required.
            if (this.info.User == null
                || (this.info.Password == null && this.info.EncryptedPassword == null))
            {
                Exception ex = new ConfigurationException("IS0007");
                Log.Error(ex.Message);
                throw ex;
            }

            if (this.info.EncryptedPassword != null)
            {
                // Supplying both a plain and an encrypted password is rejected as ambiguous.
                if (this.info.Password != null)
                {
                    throw new ConfigurationException("IS0017");
                }

                String mykey = "<RSA_PRIVATE_KEY_XML_PLACEHOLDER>";

                // Decrypts the Base64 encrypted password with the RSA key pair loaded from the XML
                // string above, using PKCS#1 v1.5 padding since the OAEP flag is false, and reads
                // the bytes as UTF-8.
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSA.FromXmlString(mykey);
                byte[] ciphertext = Convert.FromBase64String(this.info.EncryptedPassword);
                byte[] buffer = RSA.Decrypt(ciphertext, false);

                password = new UTF8Encoding(true).GetString(buffer);
            }
            else
            {
                password = this.info.Password;
            }
        }

        /// <summary>
        /// Gets the session.
        /// </summary>
        public Session ST4Session
        {
            get
            {
                return this.session;
            }
        }

        /// <summary>
        /// Gets the usage count.
        /// </summary>
        public int UsageCount
        {
            get
            {
                return this.usageCount;
            }
        }

        /// <summary>
        /// Increments UsageCount by 1.
        /// </summary>
        public void Lock()
        {
            lock (this)
            {
                // Increments under the same lock as Dispose, so counting and teardown do not
                // interleave.
                this.usageCount++;
            }
        }
    }
}
