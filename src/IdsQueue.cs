/*
 * Sorts queued ids into buckets by the type that owns them, and in Process hands each one to the
 * processor bucket by bucket, retrying failed ids once before the processor writes to the
 * database. Add picks a bucket and raises the pending count, which Process lowers by one per id.
 * When processing ends, Process raises QueueIsEmpty, replaces all buckets with empty ones, resets
 * the count and then calls insertInDb. Start and Stop only toggle the flag that IsStarted reads;
 * Process does not check it.
 */
using System;
using SCHEMA.Commons.Logging;
using SCHEMA.ST4.Core;

namespace SCHEMA.ST4.Index.Core
{
    public class IdsQueue : ObjectQueue
    {
        bool start = false;
        int count = 0;
        public IdsQueue(Processor processor)
            : base(processor)
        {
            resetIds();
        }
        private Ids dataClassIds;
        private Ids nodeIds;
        private Ids dataValueIds;
        private Ids valuePrimitiveIds;
        private Ids dataValueUserIds;
        private Ids linkIds;
        private Ids corruptedIds;
        public override void Add(Id id)
        {
            // Branch order decides the bucket. IsSubclassOf excludes the type itself, so only Link
            // and Node are matched exactly. An id whose owner type matches no branch is counted
            // but stored in no bucket.
            if (id.OwnerType.IsSubclassOf(typeof(ValuePrimitive)))
                valuePrimitiveIds.Add(id);
            else if (id.OwnerType.Equals(typeof(Link)))
                linkIds.Add(id);
            else if (id.OwnerType.IsSubclassOf(typeof(DataValue)))
                dataValueIds.Add(id);
            else if (id.OwnerType.Equals(typeof(Node)))
                nodeIds.Add(id);
            else if (id.OwnerType.IsSubclassOf(typeof(DataValueUsers)))
                dataValueUserIds.Add(id);
            else if (id.OwnerType.IsSubclassOf(typeof(DataClass)))
                dataClassIds.Add(id);
            count++;
        }

        public override void Start()
        {
            start = true;
        }
        public override void Stop()
        {
            start = false;
        }
        public override int Count
        { get { return count; } }
        public override bool IsStarted
        { get { return start; } }
        public override void Process()
        {
            if (this.InitializeCurrentThread != null)
            {
                try
                {
                    this.InitializeCurrentThread();
                }
                catch (Exception exp)
                {
                    Log.Debug("Init thread failed: {0}", exp.Message);
                }
            }
            long ticks = DateTime.UtcNow.Ticks;
            long timeInMethod = DateTime.UtcNow.Ticks;
            double parserDuration = 0;
            bool success = false;
            // Fixed processing order: data classes, nodes, data values, value primitives, data
            // value users, then links.
            foreach (Ids ids in new Ids[]{dataClassIds, 
                                          nodeIds,
                                          dataValueIds,
                                          valuePrimitiveIds,
                                          dataValueUserIds,
                                          linkIds})
            {
                foreach (Id id in ids)
                {
                    timeInMethod = DateTime.UtcNow.Ticks;
                    try
                    {
                        // The size of the current bucket is passed along as the batch count.
                        processor.ChangeObject(id, ids.Count);
                        success = true;
                    }
                    catch(Exception exp)
                    {
                        Log.Error(exp.Message);
                        // A failure is logged, reported to ExceptionOccured subscribers and set
                        // aside for a retry, and the loop goes on with the next id.
                        exceptionOccured(exp);
                        corruptedIds.Add(id);
                    }
                    count--;
                    Log.Debug("There are " + count + " object in the queue");
                    // Sums only the time spent per id; it is logged next to the total elapsed
                    // time.
                    parserDuration += TimeSpan.FromTicks(DateTime.UtcNow.Ticks - timeInMethod).TotalMilliseconds;
                }
            }
            Log.Debug("Time for method changeObject:{0}/{1}",
                TimeSpan.FromTicks(DateTime.UtcNow.Ticks - ticks).TotalMilliseconds, parserDuration);

            // The retry runs only if at least one id succeeded in the first pass. Failures here
            // are only logged and not queued again, so corruptedIds does not change while it is
            // enumerated.
            if (success && corruptedIds.Count > 0)
            {
                foreach (Id id in corruptedIds)
                {
                    try
                    {
                        processor.ChangeObject(id, corruptedIds.Count);
                    }
                    catch (Exception exp)
                    {
                        Log.Error("Can't save object with id {0} of type {1} while {2}",
                            id.GetValue(), id.OwnerType, exp.Message);
                    }
                }
            }
            
            if(this.QueueIsEmpty!=null)
                this.QueueIsEmpty();
            Log.Debug("Time for indexing without write in DB:{0}",
                TimeSpan.FromTicks(DateTime.UtcNow.Ticks - ticks).TotalMilliseconds);
            resetIds();
            processor.insertInDb();
            if(this.DeInitializeCurrentThread!=null)
                this.DeInitializeCurrentThread();
        }

        /// <summary>
        /// Called from the constructor and at the end of Process; corruptedIds is replaced too, so
        /// failures from the retry are not kept.
        /// </summary>
        private void resetIds()
        {
            dataClassIds = new Ids();
            nodeIds = new Ids();
            dataValueIds = new Ids();
            valuePrimitiveIds = new Ids();
            dataValueUserIds = new Ids();
            linkIds = new Ids();
            corruptedIds = new Ids();
            count = 0;
        }
    }

}
