/*
 * Keeps an index of nodes, links, data values and value primitives in step with the object store.
 * Each node gets a descriptor holding a path string and a link-path string. CodeNode builds these
 * by recursing up to a root and appending the parent's next child number, encoded by IntToString,
 * and the link class description. AddNode and addLink then write the node and link rows.
 * BuildNewTree walks a whole tree, and ChangeObject reloads one changed id and dispatches on its
 * type. insertInDb flushes the buffered statements and retries links that inserted no rows. The
 * descriptor cache, link class descriptors and LostLinks list are shared across these calls. A
 * timer cleans up search commands registered through StartSearchCommand.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Threading;
using SCHEMA.ST4.Core;
using Logging = SCHEMA.Commons.Logging;
using Logger = Siemens.Automation.ST4.Commons.Logging.Logger;

namespace SCHEMA.ST4.Index.Core
{
    /// <summary>
    /// One instance is handed out by CreateInstance. The base class receives the configured node
    /// code string length and supplies IntToString, which encodes the root and child numbers used
    /// in descriptor paths.
    /// </summary>
    public class Processor : NodeCoder
    {
        /// <summary>
        /// Add returns the description string for a link class id, given its name, and the indexer
        /// looks one up by id; these strings are concatenated into each descriptor's link-path
        /// description.
        /// </summary>
        private LinkClassDescriptors linkClassDescriptors;
        /// <summary>
        /// Looked up both by node id and by Node. A node missing here is treated as not yet coded,
        /// so CodeNode builds a new descriptor for it.
        /// </summary>
        private INodeDescriptors descriptors;
        public ObjectStorage storage;
        private ItemsInformation information;
        /// <summary>
        /// Maps a search command id to its ThreadController. It is locked on itself because tick
        /// runs on the timer's thread while StartSearchCommand and RemoveSearchCommand run on
        /// callers' threads.
        /// </summary>
        private Hashtable activeThreads;
        /// <summary>
        /// Stays null when the search timeout is zero, so no cleanup ticks run at all.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Caches the reflected Owner property per runtime type name of a DataValueUsers object, so
        /// the reflection lookup in ChangeObject runs once per type.
        /// </summary>
        private Hashtable getOwnerForDataValueUsers;
        private IMonitoringInterface monitoring;
        /// <summary>
        /// Holds links whose AddLink call inserted zero rows; insertInDb passes them to addLink
        /// again after the first batch of inserts is written.
        /// </summary>
        private ArrayList lostLinks;
        /// <summary>
        /// addLink feeds each link into these statistics, and tick shows them on every hundredth
        /// timer tick.
        /// </summary>
        public readonly LinksStatistics LinksStatistics;
        /// <summary>
        /// Incremented once per ChangeObject call whether or not the object could be loaded; logged
        /// and reset to zero by insertInDb.
        /// </summary>
        public int countChangedObjects;
        public ValuePrimitive valuePrimitive;

        /// <summary>
        /// Created on first read, so insertInDb can set it to null to discard the retried links and
        /// the next read starts a fresh list.
        /// </summary>
        private ArrayList LostLinks
        {
            get
            {
                if (lostLinks == null)
                    lostLinks = new ArrayList();
                return lostLinks;
            }
            set
            {
                lostLinks = value;
            }
        }

        /// <summary>
        /// The argument is used only on the first call; later calls return the existing instance
        /// and ignore the information they pass.
        /// </summary>
        public static Processor CreateInstance(ItemsInformation information)
        {
            if (instance == null)
                instance = new Processor(information);
            return instance;
        }

        private static Processor instance = null;

        /// <summary>
        /// Total nodes from CountNodes; while it is zero, AddNode logs only the running node number
        /// instead of a percentage.
        /// </summary>
        private long nodeCount = 0L;
        /// <summary>
        /// Running count of saved nodes. Load starts it at the number of descriptors read, so
        /// progress continues from the stored nodes.
        /// </summary>
        private long nodeNr = 0L;
        /// <summary>
        /// While true (InitLauf), plugins get IdChanged for each coded node, link, data value and
        /// value primitive, and CodeNode writes child nodes even when asked not to save them.
        /// </summary>
        private bool initFase = false;
        private bool isLoaded = false;
        /// <summary>
        /// Starts at 1 and the modulo test uses the value before the increment, so the 100th, 200th
        /// and later ticks show the links statistics.
        /// </summary>
        private long ticks = 1L;

        /// <summary>
        /// Called with the saved node number and the total node count after each node that AddNode
        /// newly writes.
        /// </summary>
        public NodeAdded NodeAdded = null;

        internal int LastChangedObjectsCount = 0;

        /// <summary>
        /// A NodeCache of zero selects the plain NodeDescriptors; any other value selects the
        /// cost-limited cache of that size. The monitor starts as a no-op so calls work before a
        /// real monitor is set.
        /// </summary>
        private Processor(ItemsInformation information) : base(information.NodeCodeStringLength)
        {
            if (information.NodeCache == 0) descriptors = new NodeDescriptors(information.NodeCodeStringLength);
            else descriptors = new CostLimitedNodeDescriptors(information.NodeCache, information);
            this.information = information;
            this.storage = new ObjectStorage(information);
            this.linkClassDescriptors = new LinkClassDescriptors(new StoreElement(information.LinkClassItem.StoreLinkClass));
            this.activeThreads = new Hashtable();
            // The timeout serves as both the due time and the period, converted to whole
            // milliseconds; a zero timeout skips creating the timer.
            if (information.SearchThreadTimeout != new TimeSpan(0, 0, 0))
                this.timer = new System.Threading.Timer(this.tick, this, (int)information.SearchThreadTimeout.TotalMilliseconds, (int)information.SearchThreadTimeout.TotalMilliseconds);
            this.getOwnerForDataValueUsers = new Hashtable();
            this.monitoring = new dummyMonitor();
            this.LinksStatistics = new LinksStatistics();
        }

        public ItemsInformation ItemsInformation
        {
            get
            {
                return this.information;
            }
        }

        public IMonitoringInterface PerformanceMonitor
        {
            get
            {
                return this.monitoring;
            }
            set
            {
                this.monitoring = value;
            }
        }

        public bool InitLauf
        {
            get
            {
                return initFase;
            }
            set
            {
                this.initFase = value;
            }
        }

        /// <summary>
        /// Locks the instance, as RebuildIndices does, so the two never run at once. Data items are
        /// optimized one after another; the first failure is logged and rethrown, and the remaining
        /// items are left unoptimized.
        /// </summary>
        internal void OptimizeIndeces()
        {
            DateTime start, end;
            lock (this)
            {
                foreach (Items.IDataItem item in ItemsInformation.DataItems)
                {
                    start = DateTime.Now;
                    Logging.Log.Info(GetType(), information.GetRowMessage("beginoptimizeindex", item.Name, null, start));
                    try
                    {
                        item.Optimize();
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.Error(GetType(), ex);
                        throw ex;
                    }
                    end = DateTime.Now;
                    Logging.Log.Info(GetType(), information.GetRowMessage("endoptimizeindex", item.Name, null, end));
                }
            }
        }

        public LinkClassDescriptors LinkClassDescriptors
        {
            get
            {
                return this.linkClassDescriptors;
            }
        }

        public INodeDescriptors NodeDescriptors
        {
            get
            {
                return this.descriptors;
            }
        }

        /// <summary>
        /// Runs its body only once per instance. Stored nodes are read into the descriptors only
        /// when the server is writable and the descriptor store is not incremental; link classes
        /// are always read. nodeNr is then set to the descriptor count so AddNode's progress
        /// numbering follows on.
        /// </summary>
        public void Load()
        {
            if (!this.isLoaded)
            {
                DateTime start = DateTime.Now;
                DateTime end = DateTime.Now;
                int readCount = 0;
                if (!ItemsInformation.IndexServerInReadOnlyMode && !descriptors.IsIncremental)
                {
                    Logging.Log.Info(information.GetRowMessage("startloadnodes", start));
                    readCount = this.information.NodeItem.ReadNodes(this.descriptors);
                    end = DateTime.Now;
                    Logging.Log.Info(information.GetRowMessage("endloadnodes", end, end - start, readCount));
                }
                start = System.DateTime.Now;
                Logging.Log.Info(information.GetRowMessage("startloadlinkclasses", start));
                readCount = this.ItemsInformation.LinkClassItem.Load(this.linkClassDescriptors);
                end = DateTime.Now;
                Logging.Log.Info(information.GetRowMessage("endloadlinkclasses", readCount, end, end - start));
                nodeNr = descriptors.Count;
                this.isLoaded = true;
            }
        }

        /// <summary>
        /// Reads the file behind the first TextWriterTraceListener, expecting its writer to be a
        /// StreamWriter over a FileStream. The listener is flushed and its file closed so the lines
        /// can be read, then given a new appending writer on the same path. The result is an empty
        /// list when no such listener exists.
        /// </summary>
        public IEnumerable ServerLog
        {
            get
            {
                ArrayList log = new ArrayList();

                // The break after the first match means only one listener's file is returned even
                // when several are registered.
                foreach (System.Diagnostics.TraceListener lst in System.Diagnostics.Trace.Listeners)
                {
                    if (lst is System.Diagnostics.TextWriterTraceListener)
                    {
                        System.Diagnostics.TextWriterTraceListener tlst = (System.Diagnostics.TextWriterTraceListener)lst;
                        tlst.Flush();
                        System.IO.StreamWriter sw = tlst.Writer as System.IO.StreamWriter;
                        System.IO.FileStream fs = sw.BaseStream as System.IO.FileStream;
                        fs.Close();
                        System.IO.StreamReader sr = new System.IO.StreamReader(System.IO.File.OpenRead(fs.Name));
                        string line = null;

                        while ((line = sr.ReadLine()) != null)
                            log.Add(line);

                        sr.Close();
                        tlst.Writer = new System.IO.StreamWriter(fs.Name, true);
                        break;
                    }
                }
                return log;
            }
        }

        /// <summary>
        /// Depth-first walk: the node is added, then every saved child link gets its data values
        /// written and its target walked, then outgoing links are added. Each step logs its own
        /// failure and the walk goes on. The outer catch only ends work on the current node, and
        /// the caller's loop continues with its siblings.
        /// </summary>
        internal void BuildNewTree(Node rootNode)
        {
            try
            {
                try
                {
                    // The data values on the child links are written below even when AddNode
                    // finds the node saved already, as a root or a referenced node is.
                    AddNode(rootNode, true);
                }
                catch (Exception ex)
                {
                    Logging.Log.Error(" by adding node ", ex.ToString());
                }
                // Child links rejected by IsToSaveLink are not followed, so the subtree behind
                // them is not walked here.
                foreach (Link link in rootNode.ChildrenLinks)
                {
                    if (this.ItemsInformation.IsToSaveLink(link))
                    {
                        try
                        {
                            this.addDataStorageValues(link);
                        }
                        catch (Exception ex)
                        {
                            Logging.Log.Error("by adding datavalues to datastorage ", ex.ToString());
                        }

                        BuildNewTree(link.Target);
                    }
                }

                // Outgoing links are handled after all children, so nodes reached through the tree
                // are already coded when addReferencedNode checks the link's ends.
                foreach (Link link in rootNode.OutgoingLinks)
                {
                    if (this.ItemsInformation.IsToSaveLink(link))
                        try
                        {
                            addReferencedNode(link);
                            if (this.initFase && this.ItemsInformation.CustomPlugins != null)
                            {
                                foreach (Custom.ICustomIndexing plugin in this.ItemsInformation.CustomPlugins)
                                    plugin.IdChanged(link.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Log.Error("By adding outgoind links {0}", ex.ToString());
                        }
                }
            }
            catch (ST4.Core.Exceptions.ObjectIdNotFoundException ex)
            {
                Logging.Log.Error("ERR by adding node {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Reloads the object for the id. If it cannot be loaded, the id is handled as deleted,
        /// using its owner type. Otherwise the live object is dispatched by its type, and no
        /// exception from handling reaches the caller.
        /// </summary>
        public void ChangeObject(Id id, int queueSize)
        {
            long start = 0;
            ST4.Core.StObject obj = null;

            countChangedObjects++;

            try
            {
                obj = ObjectStore.GetObjectById(id);
            }
            catch (Exception ex)
            {
                Logging.Log.Debug("Can't obtain object with id {0} while {1}", id.GetValue(), ex.Message);
            }

            try
            {
                // For deletions, IsSubclassOf matches only types derived from ValuePrimitive or
                // DataValue, while Link and Node must match exactly; other owner types delete
                // nothing.
                if (obj == null)
                {
                    start = DateTime.UtcNow.Ticks;
                    if (id.OwnerType.IsSubclassOf(typeof(ValuePrimitive)))
                    {
                        this.storage.DeleteValuePrimitive(id.GetValue());
                    }
                    else if (id.OwnerType.Equals(typeof(Link)))
                    {
                        this.information.NodeItem.DeleteLink(id.GetValue());
                    }
                    else if (id.OwnerType.IsSubclassOf(typeof(DataValue)))
                    {
                        this.storage.DeleteDataValue(id.GetValue());
                    }
                    else if (id.OwnerType.Equals(typeof(Node)))
                    {
                        // The descriptor is dropped as well as the stored row, so Contains reports
                        // the node as new if it appears again.
                        if (descriptors != null) descriptors.Remove(id);
                        this.information.NodeItem.DeleteNode(id.GetValue());
                    }
                }
                else if (obj is ValuePrimitive)
                {
                    start = DateTime.UtcNow.Ticks;
                    this.storage.SaveOrUpdateValuePrimitive((ValuePrimitive)obj, null, null, null, null, false);
                }
                else if (obj is Link)
                {
                    start = DateTime.UtcNow.Ticks;
                    Link link = (Link)obj;
                    changeLink(link);
                }
                else if (obj is DataValueUsers)
                {
                    start = DateTime.UtcNow.Ticks;
                    DataValueUsers user = (DataValueUsers)obj;
                    // The owner is read through a property named Owner, public or not; the
                    // resulting DataValue has its node relations recomputed by checkContentReUse.
                    System.Reflection.PropertyInfo propertyInfo = (System.Reflection.PropertyInfo)getOwnerForDataValueUsers[user.GetType().ToString()];
                    if (propertyInfo == null)
                    {
                        propertyInfo = user.GetType().GetProperty("Owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        getOwnerForDataValueUsers.Add(user.GetType().ToString(), propertyInfo);
                    }
                    if (propertyInfo != null)
                    {
                        DataValue dataValue = propertyInfo.GetValue(user, null) as DataValue;
                        checkContentReUse(dataValue);
                    }
                }
                else if (obj is DataClass)
                {
                    start = DateTime.UtcNow.Ticks;
                    // A renamed data class is updated in every data item that contains its id;
                    // items without it are left alone.
                    foreach (Items.IDataItem item in information.DataItems)
                        if (item.ContainsDataClass(obj.Id.GetValue()))
                            item.UpdateDataClass(obj.Id.GetValue(), ((DataClass)obj).Name);
                }
                else if (obj is Node)
                {
                    start = DateTime.UtcNow.Ticks;
                    // For a node that is already saved, AddNode only logs; new nodes are coded,
                    // with unsaved parents written first.
                    this.AddNode((Node)obj, true);
                }
                else if (obj is LinkClass)
                {
                    //kein auto-add in die Descriptors, das machen wir nur von der RootNode aus.
                }

                // Plugins hear about the changed id only during the init phase, after the handling
                // above; their total time is logged.
                if (this.initFase && this.ItemsInformation.CustomPlugins != null)
                {
                    start = DateTime.UtcNow.Ticks;
                    foreach (Custom.ICustomIndexing plugin in this.ItemsInformation.CustomPlugins)
                        plugin.IdChanged(id);
                    Logging.Log.Info("Time for plugins for item {0}: " + TimeSpan.FromTicks(DateTime.UtcNow.Ticks - start).TotalMilliseconds, id.GetValue());
                }
            }
            catch (ST4.Core.Exceptions.ObjectIdNotFoundException ex)
            {
                // Not-found and deleted objects are logged at debug level and any other exception
                // at error level.
                Logging.Log.Debug(this.GetType(), "Error by indexing of object: ", ex);
            }
            catch (ST4.Core.Exceptions.ObjectDeletedException ex)
            {
                Logging.Log.Debug(this.GetType(), "Error by indexing of object: ", ex);
            }
            catch (Exception ex)
            {
                Logging.Log.Error(this.GetType(), ex.ToString());
            }
        }

        /// <summary>
        /// The four delete calls with id 0 run first, and their times are summed into deleteTime.
        /// Insert statements are then gathered from the node item, the default item and every data
        /// item, in that order, and written in one InsertIntoDb call through the default item.
        /// </summary>
        public void insertInDb()
        {
            long start = System.DateTime.UtcNow.Ticks;
            double deleteTime, insertTime;
            ArrayList insertStatemensts = new ArrayList();

            start = DateTime.UtcNow.Ticks;
            this.ItemsInformation.NodeItem.DeleteLink(0);
            deleteTime = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - start).TotalMilliseconds;

            start = DateTime.UtcNow.Ticks;
            this.ItemsInformation.NodeItem.DeleteNode(0);
            deleteTime += TimeSpan.FromTicks(DateTime.UtcNow.Ticks - start).TotalMilliseconds;

            start = DateTime.UtcNow.Ticks;
            this.storage.DeleteDataValue(0);
            deleteTime += TimeSpan.FromTicks(DateTime.UtcNow.Ticks - start).TotalMilliseconds;

            start = DateTime.UtcNow.Ticks;
            this.storage.DeleteValuePrimitive(0);
            deleteTime += TimeSpan.FromTicks(DateTime.UtcNow.Ticks - start).TotalMilliseconds;

            start = DateTime.UtcNow.Ticks;
            insertStatemensts.AddRange(this.ItemsInformation.NodeItem.GetInsertStatments());
            insertStatemensts.AddRange(this.ItemsInformation.DefaultItem.GetInsertStatments());
            foreach (Items.IDataItem item in this.ItemsInformation.DataItems)
            {
                insertStatemensts.AddRange(item.GetInsertStatments());
            }
            if (insertStatemensts != null) this.ItemsInformation.DefaultItem.InsertIntoDb(insertStatemensts);
            insertStatemensts.Clear();
            // Each lost link goes through addLink once more and its statements are written as a
            // second batch. The list is then discarded whatever the retry yields, so a link is
            // retried once per call. insertTime covers both batches.
            if (LostLinks.Count > 0)
            {
                foreach (ST4.Core.Link l in LostLinks) addLink(l);
                insertStatemensts.AddRange(this.ItemsInformation.NodeItem.GetInsertStatments());
                insertStatemensts.AddRange(this.ItemsInformation.DefaultItem.GetInsertStatments());
                foreach (Items.IDataItem item in this.ItemsInformation.DataItems)
                {
                    insertStatemensts.AddRange(item.GetInsertStatments());
                }
                if (insertStatemensts != null) this.ItemsInformation.DefaultItem.InsertIntoDb(insertStatemensts);
                LostLinks = null;
            }
            insertTime = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - start).TotalMilliseconds;
            Logging.Log.Info("Time for insert: {0}", insertTime);
            Logging.Log.Info("Time for delete: {0}", deleteTime);
            Logging.Log.Info("{0} ST4Objects indexed", countChangedObjects);
            countChangedObjects = 0;
        }

        public long GetDataClass(string name)
        {
            return 0L;
        }

        private void removeNodeFromDescriptorsRecursive(Node node)
        {
            if (node != null)
            {
                descriptors.Remove(node);
                foreach (Link link in node.ChildrenLinks)
                {
                    if (link.IsParentLink)
                        removeNodeFromDescriptorsRecursive(link.Target);
                }
            }
        }

        /// <summary>
        /// Rewrites the path prefix of the node and of every descendant reached through parent
        /// links. Example: old "ab", new "xyz" turns a descendant "ab12" into "xyz12"; the link
        /// path is rewritten the same way. Only the in-memory descriptors change here.
        /// </summary>
        private void changeNodeDescriptorsRecursive(Node node, string oldNodeDescription, string newNodeDescription, string oldLinkDescription, string newLinkDescription)
        {
            if (node != null)
            {
                NodeDescriptor nodeDescriptor = this.descriptors[node.Id];
                // A descriptor that the node cache reloads from the index already has the new position.
                if (nodeDescriptor != null && nodeDescriptor.Description.StartsWith(oldNodeDescription, StringComparison.Ordinal))
                {
                    nodeDescriptor.Description = newNodeDescription + nodeDescriptor.Description.Substring(oldNodeDescription.Length);
                    nodeDescriptor.LinkPathDescription = newLinkDescription + nodeDescriptor.LinkPathDescription.Substring(oldLinkDescription.Length);
                }
                foreach (Link link in node.ChildrenLinks)
                {
                    if (link.IsParentLink)
                        changeNodeDescriptorsRecursive(link.Target, oldNodeDescription, newNodeDescription, oldLinkDescription, newLinkDescription);
                }
            }
        }

        /// <summary>
        /// Links rejected by IsToSaveLink are only logged. When both ends are coded, a modified
        /// parent link moves its target under the new source, and a modified other link is deleted
        /// and re-added. A new non-parent link is added, and a new parent link needs nothing more.
        /// When an end is missing it is added first.
        /// </summary>
        private void changeLink(ST4.Core.Link link)
        {
            if (this.information.IsToSaveLink(link))
            {
                bool isNewTarget = true;
                bool isNewSource = true;
                // Despite their names, the flags end up holding whether each end is already in the
                // descriptors. When the target is missing, && skips the source check, so the
                // source flag keeps true and the else branch adds only the target.
                if ((isNewTarget = this.descriptors.Contains(link.Target.Id)) && (isNewSource = this.descriptors.Contains(link.Source.Id)))
                {
                    if (link.ModificationVersion.Number != link.CreationVersion.Number)
                    {
                        if (link.IsParentLink)
                        {
                            NodeDescriptor nodeDescriptor = this.descriptors[link.Target.Id];
                            NodeDescriptor sourceNodeDescriptor = this.descriptors[link.Source.Id];

                            // The moved target gets the source's next child number, which is
                            // written to the link row and appended to the source's path to form
                            // the new prefix.
                            string linkNumber = this.IntToString(sourceNodeDescriptor.NextChildNumber);
                            string linkClassDescription = linkClassDescriptors[link.Class.Id.GetValue()];

                            information.NodeItem.UpdateChildCount(link.Source.Id.GetValue(), sourceNodeDescriptor.Count);
                            // The stored row is moved to the negated id first, which no stored link
                            // has, so AddLink can insert the new row under the real id; the old row
                            // is then deleted under the negated id.
                            this.ItemsInformation.NodeItem.UpdateLinkId(link.Id.GetValue(), -link.Id.GetValue());
                            this.ItemsInformation.NodeItem.AddLink(link.Id.GetValue(), link.Source.Id.GetValue(), link.Target.Id.GetValue(), linkNumber, linkClassDescription, true);
                            this.ItemsInformation.NodeItem.DeleteLink(-link.Id.GetValue());

                            // Change all descendants of the target
                            changeNodeDescriptorsRecursive(link.Target, nodeDescriptor.Description, sourceNodeDescriptor.Description + linkNumber, nodeDescriptor.LinkPathDescription, sourceNodeDescriptor.LinkPathDescription + linkClassDescription);
                        }
                        else
                        {
                            deleteLink(link);
                            addLink(link);
                        }
                    }
                    else if (!link.IsParentLink)
                        addLink(link);
                }
                else
                {
                    if (!isNewSource)
                        AddNode(link.Source, true);
                    if (!isNewTarget)
                        AddNode(link.Target, true);
                    if (!link.IsParentLink)
                        addLink(link);
                }
            }
            else
                Logging.Log.Debug("Link with id " + link.Id.GetValue() + " of the class " + link.Class.Name + " was not saved.");
        }

        /// <summary>
        /// Under the same lock as OptimizeIndeces, rebuilds every data item, then the node item,
        /// then the link class item. The first failure is logged and rethrown, so the later indices
        /// are not rebuilt.
        /// </summary>
        public void RebuildIndices()
        {
            DateTime start;
            DateTime end;
            lock (this)
            {
                start = DateTime.Now;
                end = DateTime.Now;
                foreach (Items.IDataItem item in information.DataItems)
                {
                    start = DateTime.Now;
                    try
                    {
                        item.RebuildIndex(null, null);
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.Error(this.GetType(), ex);
                        throw ex;
                    }
                    end = DateTime.Now;
                }

                start = DateTime.Now;
                try
                {
                    information.NodeItem.RebuildIndex(null, null);
                }
                catch (Exception ex)
                {
                    Logging.Log.Error(this.GetType(), ex);
                    throw ex;
                }
                end = DateTime.Now;

                start = DateTime.Now;
                try
                {
                    information.LinkClassItem.RebuildIndex(null, null);
                }
                catch (Exception ex)
                {
                    Logging.Log.Error(ex.Message);
                    throw ex;
                }
                end = DateTime.Now;
                start = DateTime.Now;
            }
        }

        /// <summary>
        /// Removes only the stored link row; descriptors are left unchanged.
        /// </summary>
        private void deleteLink(Link link)
        {
            if (link == null)
            {
                Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0070));
            }
            Logging.Log.Debug(this.GetType(), "Delete node with id " + link.Target.Id.GetValue() + " modified from: " + link.ModificationVersion.Initiator);
            this.information.NodeItem.DeleteLink(link.Id.GetValue());
        }

        /// <summary>
        /// Missing ends are coded and saved through CodeNode first. The link number is the source's
        /// next child number, encoded like a path step. When AddLink reports zero inserted rows,
        /// the link is queued once in LostLinks for insertInDb to retry. The statistics count
        /// returned for the link is logged as the size of its subtree.
        /// </summary>
        protected void addLink(ST4.Core.Link link)
        {
            if (link == null)
            {
                Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0071));
            }
            NodeDescriptor sourceDescriptor = this.descriptors[link.Source];
            if (sourceDescriptor == null) sourceDescriptor = this.CodeNode(link.Source, true, true);
            NodeDescriptor targetDescriptor = descriptors[link.Target];
            if (targetDescriptor == null) targetDescriptor = this.CodeNode(link.Target, true, true);
            if (sourceDescriptor == null || targetDescriptor == null)
            {
                Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0072));
            }

            string linkClassDescription = linkClassDescriptors.Add(link.Class.Id.GetValue(), link.LinkClassPrimitive.LinkClass.Name);

            int sourceChildCount = sourceDescriptor.NextChildNumber;
            string linkNumber = IntToString(sourceChildCount);

            information.NodeItem.UpdateChildCount(link.Source.Id.GetValue(), sourceChildCount);
            int insertedCount = information.NodeItem.AddLink(link.Id.GetValue(), link.Source.Id.GetValue(), link.Target.Id.GetValue(), linkNumber, linkClassDescription, link.IsParentLink);
            if ((insertedCount == 0) && !LostLinks.Contains(link)) LostLinks.Add(link);
            int count = this.LinksStatistics.Add(link, insertedCount);
            Logging.Log.Debug(GetType(), "Links of class {0} - {1} make {2} nodes large subtree.", link.Class.Name, link.Class.Id.GetValue(), count);
        }

        /// <summary>
        /// Each data item is rebuilt incrementally, in order. The monitor then gets the highest
        /// indexed version and an empty queue. Unlike RebuildIndices, no lock is taken.
        /// </summary>
        public void RebuildIncrementel()
        {
            foreach (Items.IDataItem item in information.DataItems)
            {
                DateTime start = DateTime.Now;
                string startRow = information.GetRowMessage("beginincrebuildindex", item.Name, start);
                Logging.Log.Debug(startRow);
                item.RebuildIncrementel(null, null);
                DateTime end = DateTime.Now;
                string endRow = information.GetRowMessage("endincrrebuildindex", item.Name, end, end - start);
                Logging.Log.Debug(endRow);
            }
            if (this.monitoring != null)
            {
                this.monitoring.RebuildIncremental();
                this.monitoring.SetVersion(information.VersionItem.MaxVersion);
                this.monitoring.ObjectsInQueue(0);
            }
            Logging.Log.Info(information.GetRowMessage("endgetdifference", information.VersionItem.MaxVersion));
        }

        /// <summary>
        /// Counts the exception on the monitor, when one is set, and logs it.
        /// </summary>
        public void ExceptionOccured(Exception ex)
        {
            if (monitoring != null) monitoring.ExceptionOccured();
            Logging.Log.Error(ex.ToString());
        }

        /// <summary>
        /// Adding the node with parentnodes recursive.
        /// </summary>
        /// <param name="node">Given node.</param>
        /// <param name="saveNodeDataValues">Save the datavalues of the node.</param>
        /// <returns>True for node exits. False for parentnode needs to be saved.</returns>
        public bool AddNode(Node node, bool saveNodeDataValues)
        {
            bool returnValue = false;
            if (node == null)
            {
                Logging.Log.Debug("Node is null");
            }
            else
            {
                NodeDescriptor nodeDescriptor = this.CodeNode(node, false, saveNodeDataValues);
                if (nodeDescriptor == null)
                {
                    Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0073));
                    throw new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0073);
                }
                if (!nodeDescriptor.IsRootNode)
                {
                    NodeDescriptor parentDesription = this.descriptors[node.ParentLink.Source];
                    if (parentDesription == null)
                    {
                        Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0074));
                        throw new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0074);
                    }
                    if (!parentDesription.IsSaved) this.AddNode(node.ParentLink.Source, saveNodeDataValues);
                }

                if (!nodeDescriptor.IsSaved)
                {
                    this.storage.SaveVersionInfo(node.CreationVersion);
                    this.information.NodeItem.InsertSubNodes(node, nodeDescriptor);
                    nodeDescriptor.IsSaved = true;
                    this.nodeNr++;
                    // Progress example: with nodeNr 250 and nodeCount 1000 the log shows 25%,
                    // computed in whole-number long arithmetic.
                    if (this.nodeCount == 0) Logging.Log.Debug(this.GetType(), this.nodeNr.ToString());
                    else Logging.Log.Debug("Node {0} {1}%", this.nodeNr, 100 * this.nodeNr / this.nodeCount);

                    if (NodeAdded != null)
                        NodeAdded(this.nodeNr, this.nodeCount);
                }
                else
                {
                    returnValue = true;
                    Logging.Log.Debug("Node with id {0} was saved", node.Id.GetValue());
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Generating the description for the given node. All parent nodes were generated recursive before.
        /// </summary>
        /// <param name="node">Given node.</param>
        /// <param name="saveNode">Save the node in the indexingsystem.</param>
        /// <param name="saveNodeDataValues">Save the datavalueItems of the node in te indexingsystem.</param>
        /// <returns>The description for the given node.</returns>
        public NodeDescriptor CodeNode(Node node, bool saveNode, bool saveNodeDataValues)
        {
            if (node == null)
            {
                Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0075));
                throw new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0075);
            }
            NodeDescriptor nodeDescription = descriptors[node];
            if (nodeDescription == null)
            {
                if (node.ParentLink == null)
                {
                    string description = IntToString(this.descriptors.NextRoot);
                    nodeDescription = new NodeDescriptor(description, null);
                    this.descriptors.Add(node.Id, nodeDescription);
                    this.storage.SaveNode(node, description, null, 'r', saveNodeDataValues);
                    nodeDescription.IsSaved = true;
                }
                else
                {
                    Node sourceNode = node.ParentLink.Source;
                    NodeDescriptor sourceDescription = this.CodeNode(sourceNode, saveNode, saveNodeDataValues);
                    StringBuilder linkPath = new StringBuilder(sourceDescription.Description);
                    int sourceChildCount = sourceDescription.NextChildNumber;
                    linkPath.Append(this.IntToString(sourceChildCount));
                    information.NodeItem.UpdateChildCount(sourceNode.Id.GetValue(), sourceChildCount);
                    string linkClassPath = sourceDescription.LinkPathDescription + this.linkClassDescriptors.Add(node.ParentLink.Class.Id.GetValue(), node.ParentLink.Class.Name);
                    nodeDescription = new NodeDescriptor(linkPath.ToString(), linkClassPath);
                    // During InitLauf the row is written even when saveNode is false, but IsSaved
                    // stays false, so a later AddNode still writes the node through
                    // InsertSubNodes.
                    if (saveNode || this.InitLauf)
                    {
                        this.storage.SaveNode(node, linkPath.ToString(), linkClassPath, 't', saveNodeDataValues);
                        nodeDescription.IsSaved = saveNode;
                    }
                    this.descriptors.Add(node.Id, nodeDescription);
                }

                // Plugins are told about a node, its data values and their value primitives only
                // when the node is newly coded in the init phase.
                if (this.initFase && this.ItemsInformation.CustomPlugins != null)
                {
                    foreach (Custom.ICustomIndexing plugin in this.ItemsInformation.CustomPlugins)
                    {
                        plugin.IdChanged(node.Id);
                        foreach (DataValue dataValue in node.DataValues)
                        {
                            plugin.IdChanged(dataValue.Id);
                            foreach (ValuePrimitive vp in dataValue.ValuePrimitives)
                                plugin.IdChanged(vp.Id);
                        }
                    }
                }
            }
            return nodeDescription;
        }

        /// <summary>
        /// Returns the path the link's target would get under its source, without adding a
        /// descriptor for the target. It still takes the source's next child number and updates the
        /// stored child count, coding the source through CodeNode when it is missing.
        /// </summary>
        protected string codeNode(ST4.Core.Link link, bool saveLink)
        {
            if (link == null)
            {
                Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0076));
            }
            Node node = link.Target;
            StringBuilder linkPath = new StringBuilder();
            Node sourceNode = link.Source;
            NodeDescriptor sourceDescription = this.descriptors[sourceNode];
            if (sourceDescription != null) linkPath.Append(sourceDescription.Description);
            else
            {
                linkPath.Append(this.CodeNode(sourceNode, saveLink, true).Description);
                sourceDescription = this.descriptors[sourceNode];
            }
            int sourceChildCount = sourceDescription.NextChildNumber;
            linkPath.Append(this.IntToString(sourceChildCount));
            information.NodeItem.UpdateChildCount(sourceNode.Id.GetValue(), sourceChildCount);
            return linkPath.ToString();
        }


        /// <summary>
        /// The storage is cast to Link, so only links are handled. Each data value is saved with
        /// the link, related to the link's source node, and followed by its value primitives.
        /// Plugins hear about the storage first, then each primitive, then its data value.
        /// </summary>
        private void addDataStorageValues(DataStorage ds)
        {
            if (initFase && this.ItemsInformation.CustomPlugins != null)
            {
                foreach (Custom.ICustomIndexing plugin in this.ItemsInformation.CustomPlugins)
                {
                    plugin.IdChanged(ds.Id);
                }
            }

            if (ds == null || !(ds is Link))
            {
                Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0077));
            }
            Link link = (Link)ds;
            Node sourceNode = link.Source;
            foreach (DataValue dv in ds.DataValues)
            {
                storage.SaveDataValue(dv, null, link, false);
                storage.SaveNodeDataValueRelation(dv, sourceNode);
                foreach (ValuePrimitive vp in dv.ValuePrimitives)
                {
                    storage.SaveOrUpdateValuePrimitive(vp, dv, null, link, null, false);
                    if (initFase && this.ItemsInformation.CustomPlugins != null)
                    {
                        foreach (Custom.ICustomIndexing plugin in this.ItemsInformation.CustomPlugins)
                        {
                            plugin.IdChanged(vp.Id);
                        }
                    }
                }

                if (initFase && this.ItemsInformation.CustomPlugins != null)
                {
                    foreach (Custom.ICustomIndexing plugin in this.ItemsInformation.CustomPlugins)
                    {
                        plugin.IdChanged(dv.Id);
                    }
                }
            }
        }

        /// <summary>
        /// A missing source is added only for non-parent links, while a missing target is always
        /// tried. Failures are logged as warnings, and the link row is written only when both ends
        /// are known afterwards. A parent link with an uncoded source is therefore skipped.
        /// </summary>
        public void addReferencedNode(Link link)
        {
            if (this.ItemsInformation.IsToSaveLink(link))
            {
                bool validTarget = true;
                bool validSource = true;
                validTarget = this.descriptors.Contains(link.Target.Id);
                validSource = this.descriptors.Contains(link.Source.Id);
                if (!validSource && !link.IsParentLink)
                {
                    Logging.Log.Warn("Node {0} has not source or is parent.", link.Target.Id.GetValue());
                    try
                    {
                        AddNode(link.Source, true);
                        validSource = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.Warn("By adding source to link " + ex.Message);
                    }
                }
                if (!validTarget)
                {
                    try
                    {
                        AddNode(link.Target, true);
                        validTarget = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.Warn("By adding target to link " + ex.Message);
                    }
                }
                if (validTarget && validSource)
                    addLink(link);
            }
        }

        /// <summary>
        /// Reads and writes the version item's MaxVersion directly, which RebuildIncrementel also
        /// reports to the monitor.
        /// </summary>
        public long LastIndexedVerson
        {
            get { return information.VersionItem.MaxVersion; }
            set { information.VersionItem.MaxVersion = value; }

        }

        /// <summary>
        /// Compares the nodes the index relates to this data value with its current users, where a
        /// link user counts as its source node. Example: stored {1, 2} and users 2 and 3 leave {1}
        /// to delete and {3} to add. New relations are saved only for ids that are coded and owned
        /// by Node. A user that is neither Node nor Link ends the method before any relation
        /// changes.
        /// </summary>
        private void checkContentReUse(DataValue dataValue)
        {
            Items.IDataItem defaultDataValue = information.DefaultItem;
            if (defaultDataValue != null && information.IsToSaveDataValue(dataValue))
            {
                Ids usedByNode = defaultDataValue.LoadNodes(dataValue.Id.GetValue());
                if (usedByNode == null) usedByNode = new Ids();
                Ids tmpNodeIds = new Ids();
                bool isNewInIndex = usedByNode.Count == 0;
                foreach (DataStorage user in dataValue.Users)
                {
                    Node node = null;
                    Link link = null;
                    if (user is Node) node = (Node)user;
                    else if (user is Link)
                    {
                        link = (Link)user;
                        node = link.Source;
                    }
                    else return;
                    // An empty list at the start means no node uses this data value in the index
                    // yet, so its header row is written for each user before the relations are
                    // compared.
                    if (isNewInIndex)
                    {
                        if (link == null)
                            defaultDataValue.SaveNodeDataValue(dataValue.Id.GetValue(), dataValue.Class.Id.GetValue(), dataValue.Class.Name);
                        else
                            defaultDataValue.SaveLinkDataValue(link.Source.Id.GetValue(), dataValue.Id.GetValue(), dataValue.Class.Id.GetValue(), dataValue.Class.Name, link.Id.GetValue(), link.Class.Id.GetValue(), link.Class.Name);
                    }
                    if (node != null)
                    {
                        if (usedByNode.Contains(node.Id)) usedByNode.Remove(node.Id);
                        else tmpNodeIds.Add(node.Id);
                    }
                }
                foreach (Id id in usedByNode)
                    defaultDataValue.DeleteNodeDataValueRelation(dataValue.Id.GetValue(), id.GetValue());
                foreach (Id id in tmpNodeIds)
                    if (this.NodeDescriptors.Contains(id) && id.OwnerType.Equals(typeof(ST4.Core.Node)))
                        defaultDataValue.SaveNodeDataValueRelation(id.GetValue(), dataValue.Id.GetValue());
            }
        }

        /// <summary>
        /// Sets the total used for the percentage in AddNode's progress log and for the NodeAdded
        /// callback.
        /// </summary>
        internal void CountNodes()
        {
            Logging.Log.Info("Calculate count of nodes");
            nodeCount = ItemsInformation.NodeItem.NodeCount;
            Logging.Log.Info("There are {0} nodes to be indexed", nodeCount);
        }

        /// <summary>
        /// Timer callback. Under the lock, it collects ids of controllers whose Release returns
        /// true for the configured timeout and removes them only after the enumeration, since a
        /// Hashtable cannot change while its values are enumerated.
        /// </summary>
        private void tick(Object obj)
        {
            if (this.activeThreads == null)
                Logger.Log(GetType(), new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0078));
            if (Thread.CurrentThread.Name != "CleanUpThread")
                Thread.CurrentThread.Name = "CleanUpThread";
            Logging.Log.Debug("Starting CleanUp. " + this.activeThreads.Count.ToString() + " threads in pool.");
            Queue killList = new Queue();
            lock (this.activeThreads)
            {
                foreach (ThreadController o in this.activeThreads.Values)
                    if (o.Release(this.ItemsInformation.SearchThreadTimeout)) killList.Enqueue(o.Id);
                foreach (ulong id in killList) this.activeThreads.Remove(id);
            }
            if (ticks++ % 100 == 0 && LinksStatistics != null)
                LinksStatistics.Show();
        }

        /// <summary>
        /// The returned id is the key RemoveSearchCommand takes; Hashtable.Add throws if the same
        /// id is already registered.
        /// </summary>
        public ulong StartSearchCommand(Thread thread, IDbCommand command)
        {
            ThreadController controller = new ThreadController(thread, command);
            lock (activeThreads)
                activeThreads.Add(controller.Id, controller);
            return controller.Id;
        }

        /// <summary>
        /// Removing an id that tick already dropped is a no-op for a Hashtable.
        /// </summary>
        public void RemoveSearchCommand(ulong id)
        {
            lock (activeThreads)
                activeThreads.Remove(id);
        }

        /// <summary>
        /// Lets the processor call the monitor without a real one attached; every method does
        /// nothing.
        /// </summary>
        private class dummyMonitor : IMonitoringInterface
        {
            public void IndexedObjects(int indexedObjects) { }
            public void SearchCalls() { }
            public void SearchFails() { }
            public void EndSearch(double value, int foundObjects) { }
            public void SetVersion(long value) { }
            public void RebuildIncremental() { }
            public void ExceptionOccured() { }
            public void ObjectsInQueue(int objectsInQueue) { }
            public void CustomScriptIndexed() { }
        }
    }
}
