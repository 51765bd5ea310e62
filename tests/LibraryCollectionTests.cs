/*
 * Unit tests for the index core's collections. NodeCoder is checked as a base-26 tree-position
 * codec, and NodeDescriptors and LinkClassDescriptors as registries that assign fresh codes.
 * LinksStatistics, the id-keyed hash tables and LRU caches, LongHash and FifoQueue are checked as
 * well. Most objects are built and checked directly. Caches internal to the client namespace are
 * reached through reflection. DataValueNodesCombination runs in a scenario domain because it needs
 * a data value from the ObjectStore. Failures are checked by the key of the IndexCoreAssertion or
 * ConfigurationException they raise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Server;
using SCHEMA.ST4.Index.Core;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using SCHEMA.ST4.Index.Messages;
using Xunit;

namespace SCHEMA.ST4.Index.Tests
{
    public class LibraryCollectionTests
    {
        private static string key(Action action)
        {
            return Assert.Throws<IndexCoreAssertion>(action).Key;
        }

        [Fact]
        public void NodeCoderWritesBase26DigitsLeastSignificantFirstAndReadsThemBack()
        {
            var coder = new NodeCoder(5);
            // The maximum value is 26 to the power of the width: 26^5 = 11881376.
            Assert.Equal(11881376L, coder.MaxValue);
            Assert.Equal("AAAAA", coder.IntToString(0));
            // Digit A is 0 and B is 1, least significant first, so 1 + 1*26 = 27 encodes as
            // "BBAAA". Unused high digits are padded with A.
            Assert.Equal("BBAAA", coder.IntToString(1 + 1 * 26));
            Assert.Equal("ZZZZZ", coder.IntToString(11881375));
            foreach (int value in new[] { 1, 25, 26, 675, 676, 123456, 11881375 })
            {
                string code = coder.IntToString(value);
                Assert.Equal(5, code.Length);
                Assert.Equal(value, coder.StringToInt(code));
            }

            var narrow = new NodeCoder(2);
            // Width 2 gives 26^2 = 676 values, so 675 is the largest code and "BB" reads back as 1
            // + 26 = 27.
            Assert.Equal(676L, narrow.MaxValue);
            Assert.Equal("ZZ", narrow.IntToString(675));
            Assert.Equal(27, narrow.StringToInt("BB"));
        }

        [Fact]
        public void NodeCoderRejectsValuesOutsideItsCodeSpaceAndCodesOfAnotherWidth()
        {
            var coder = new NodeCoder(2);
            // 676 is one past the code space of width 2. Like -1, it gives a
            // ConfigurationException rather than an assertion.
            var full = Assert.Throws<ConfigurationException>(() => coder.IntToString(676));
            Assert.Equal("IS0019", full.Key);
            Assert.Equal("IS0019", Assert.Throws<ConfigurationException>(() => coder.IntToString(-1)).Key);
            // A code of the wrong length or a null code is a core assertion, with a different key
            // from the range error.
            Assert.Equal("ICAS0058", key(() => coder.StringToInt("ABC")));
            Assert.Equal("ICAS0058", key(() => coder.StringToInt(null)));
        }

        [Fact]
        public void NodeDescriptorsAddFindAndRemoveDescriptorsAndReportRemovedIds()
        {
            var descriptors = new NodeDescriptors(5);
            var deleted = new List<long>();
            descriptors.DescriptorDeleted = id => deleted.Add(id);
            var root = new NodeDescriptor("AAAAA", null);
            descriptors.Add(new Id(1), root);
            // This overload takes code, link path and child count. With 3 children, the next child
            // number is 4.
            NodeDescriptor child = descriptors.Add(new Id(2), "AAAAABAAAA", "BAAA", 3);
            NodeDescriptor second = descriptors.Add(new Id(3), "BAAAA", "BAA", 0);

            Assert.False(child.IsRootNode);
            // A code exactly one segment long (5 characters here) is a root. "AAAAABAAAA" is two
            // segments long.
            Assert.True(second.IsRootNode);
            Assert.Equal(4, child.NextChildNumber);
            Assert.True(descriptors.Contains(new Id(2)));
            Assert.Same(child, descriptors[new Id(2)]);
            // Adding an id that is already present keeps the first descriptor and does not raise
            // an error.
            descriptors.Add(new Id(2), new NodeDescriptor("AAAAACAAAA", "CAAA"));
            Assert.Same(child, descriptors[new Id(2)]);
            Assert.Equal(3, descriptors.Count);

            descriptors.Remove(new Id(2));
            // Removing an id that was never added still notifies DescriptorDeleted, which is why 9
            // shows up in the deleted list.
            descriptors.Remove(new Id(9));

            Assert.False(descriptors.Contains(new Id(2)));
            Assert.Null(descriptors[new Id(2)]);
            Assert.Same(root, descriptors[new Id(1)]);
            Assert.Equal(new long[] { 2, 9 }, deleted);
            // Enumeration yields the remaining descriptors in no fixed order, so both sides are
            // sorted by description.
            Assert.Equal(new object[] { root, second }.OrderBy(d => ((NodeDescriptor)d).Description),
                descriptors.Cast<object>().OrderBy(d => ((NodeDescriptor)d).Description));
        }

        [Fact]
        public void NodeDescriptorsRejectNegativeIdsMissingDescriptionsAndPartialCodes()
        {
            var descriptors = new NodeDescriptors(5);
            // A negative id and a null descriptor share ICAS0062. A code whose length is not a
            // multiple of the width (6 against 5) gives ICAS0063.
            Assert.Equal("ICAS0062", key(() => descriptors.Add(new Id(-1), new NodeDescriptor("AAAAA", null))));
            Assert.Equal("ICAS0062", key(() => descriptors.Add(new Id(1), null)));
            Assert.Equal("ICAS0063", key(() => descriptors.Add(new Id(1), new NodeDescriptor("AAAAAB", "BAAA"))));
            // A null code through the four-argument overload gives ICAS0064. None of the failed
            // adds leave an entry behind.
            Assert.Equal("ICAS0064", key(() => descriptors.Add(new Id(1), null, "BAAA", 0)));
            Assert.Empty(descriptors);
        }

        [Fact]
        public void NextRootAfterReloadingTheRootsHandsOutAnUnusedRootCode()
        {
            var running = new NodeDescriptors(5);
            var codes = new List<string>();
            for (int id = 1; id <= 3; id++)
            {
                // NextRoot gives a number, which IntToString turns into the root code that the
                // next Add uses.
                string code = running.IntToString(running.NextRoot);
                running.Add(new Id(id), new NodeDescriptor(code, null));
                codes.Add(code);
            }
            Assert.Equal(3, codes.Distinct().Count());

            var reloaded = new NodeDescriptors(5);
            for (int id = 1; id <= 3; id++)
                reloaded.Add(new Id(id), codes[id - 1], "", 0);

            Assert.DoesNotContain(reloaded.IntToString(reloaded.NextRoot), codes);
        }

        [Fact]
        public void NewLinkClassesGetTheNextCodeAndAreStoredOnlyOnce()
        {
            var stored = new List<string>();
            // The callback stores newly assigned classes. The test records each call to show when
            // storing happens.
            var classes = new LinkClassDescriptors((id, code, name) => stored.Add(id + " " + code + " " + name));

            Assert.Equal("BAAA", classes.Add(10, "parent"));
            // Adding the same id again returns its existing code and does not call the callback a
            // second time.
            Assert.Equal("BAAA", classes.Add(10, "parent"));
            Assert.Equal("CAAA", classes.Add(11, "child"));

            Assert.Equal(new[] { "10 BAAA parent", "11 CAAA child" }, stored);
            Assert.Equal("CAAA", classes["child"]);
            Assert.Equal("BAAA", classes[10L]);
            // Unknown ids and names give null rather than throwing an exception.
            Assert.Null(classes[12L]);
            Assert.Null(classes["unknown"]);
            Assert.Equal(2, classes.Count);
        }

        [Fact]
        public void LoadedLinkClassesAreNotStoredAgainAndMalformedOnesAreRejected()
        {
            var stored = new List<long>();
            var classes = new LinkClassDescriptors((id, code, name) => stored.Add(id));

            // The three-argument Add loads an existing class with its code and does not store it.
            // A second load of id 20 keeps the first code.
            classes.Add(20, "DAAA", "loaded");
            classes.Add(20, "EAAA", "again");

            Assert.Equal("DAAA", classes[20L]);
            Assert.Equal("DAAA", classes.Add(20, "loaded"));
            Assert.Empty(stored);
            // A code shorter than four characters, a null code and a null name all give ICAS0057.
            // A null callback gives ICAS0056.
            Assert.Equal("ICAS0057", key(() => classes.Add(21, "DAA", "short")));
            Assert.Equal("ICAS0057", key(() => classes.Add(21, null, "nameless")));
            Assert.Equal("ICAS0057", key(() => classes.Add(21, "FAAA", null)));
            Assert.Equal("ICAS0056", key(() => new LinkClassDescriptors(null)));
            Assert.Single(classes);
        }

        [Fact]
        public void NewLinkClassAfterLoadingGetsACodeNotInUse()
        {
            var classes = new LinkClassDescriptors((id, code, name) => { });
            classes.Add(1, "BAAA", "first");
            classes.Add(2, "CAAA", "second");

            // Codes that were loaded count as used, so a new class must get a code other than BAAA
            // and CAAA.
            string code = classes.Add(3, "new");

            Assert.DoesNotContain(code, new[] { "BAAA", "CAAA" });
        }

        [Fact]
        public void LinksStatisticsSumPositiveCountsPerClassAndLogTheTotalsOnDispose()
        {
            var statistics = new LinksStatistics();
            // Add returns the running total for the class. The negative count is ignored (3 stays
            // 3), and the next 2 makes 5.
            Assert.Equal(3, statistics.Add(7001, 3));
            Assert.Equal(3, statistics.Add(7001, -1));
            Assert.Equal(5, statistics.Add(7001, 2));
            Assert.Equal(0, statistics.Add(7002, 0));
            Assert.Equal(2, statistics.Cast<object>().Count());

            using (var log = new LogCapture())
            {
                // Dispose logs one total per class and then clears the statistics, so a later Add
                // starts again from zero: 4, not 9.
                statistics.Dispose();
                Assert.Single(log.Containing("INFO [SCHEMA.ST4.Index.Core.LinksStatistics] LinkClass 7001 subtree size 5"));
                Assert.Single(log.Containing("INFO [SCHEMA.ST4.Index.Core.LinksStatistics] LinkClass 7002 subtree size 0"));
                Assert.Empty(statistics.Cast<object>());
                Assert.Equal(4, statistics.Add(7001, 4));
            }
        }

        [Fact]
        public void Id2ObjectHashtableFollowsCollisionChainsPastRemovedEntries()
        {
            // The test relies on ids 1, 12 and 23 sharing a collision chain. Removing 1 leaves a
            // freed slot in front of the other two, and lookups must go past it.
            var table = new Id2ObjectHashtable();
            table.Add(1, "one");
            table.Add(new Id(12), "twelve");
            table.Add(23, "twenty-three");

            table.Remove(new Id(1));

            Assert.Null(table.Get(1));
            Assert.Equal("twelve", table.Get(12));
            Assert.Equal("twenty-three", table.Get(new Id(23)));
            // A duplicate Add throws ArgumentException. Set replaces an existing entry or adds a
            // new one.
            Assert.Throws<ArgumentException>(() => table.Add(23, "again"));
            table.Add(1, "one again");
            table.Set(new Id(12), "twelve again");
            table.Set(new Id(34), "thirty-four");
            Assert.Equal("one again", table.Get(1));
            Assert.Equal("twelve again", table.Get(12));
            Assert.Equal(4, table.Count);
            Assert.Equal(new[] { "one again", "thirty-four", "twelve again", "twenty-three" },
                table.Values.Cast<string>().OrderBy(v => v, StringComparer.Ordinal));
            Assert.Equal("ICAS0037", key(() => new Id2ObjectHashtable(-1)));
        }

        [Fact]
        public void Id2ObjectHashtableKeepsEveryEntryWhileGrowing()
        {
            // A fixed seed makes the 2000 distinct positive ids the same on every run.
            var random = new Random(17);
            var ids = new HashSet<long>();
            while (ids.Count < 2000)
                ids.Add(random.Next(1, int.MaxValue));
            long[] all = ids.ToArray();
            // Starting with capacity 3 forces many resizes while the 2000 entries are added.
            var table = new Id2ObjectHashtable(3);
            foreach (long id in all)
                table.Add(id, id);
            // Removes every entry at an even index, leaving the odd half: 1000 entries, each still
            // findable after growth and removals.
            for (int i = 0; i < all.Length; i += 2)
                table.Remove(new Id(all[i]));

            Assert.Equal(1000, table.Count);
            for (int i = 0; i < all.Length; i++)
                Assert.Equal(i % 2 == 1 ? (object)all[i] : null, table.Get(all[i]));
            Assert.Equal(all.Where((id, i) => i % 2 == 1).Cast<object>().OrderBy(v => v),
                table.Values.Cast<object>().OrderBy(v => v));
        }

        [Fact]
        public void CostLimitedCacheEvictsTheLeastRecentlyReadEntry()
        {
            var cache = new Id2ObjectCostLimitedCache(3);
            cache.Add(new Id(1), "one");
            cache.Add(new Id(2), "two");
            cache.Add(new Id(3), "three");

            // Reading 1 makes it the most recently used, so 2 becomes the oldest and is evicted
            // when 4 arrives.
            Assert.Equal("one", cache[new Id(1)]);
            cache.Add(new Id(4), "four");
            Assert.False(cache.Contains(new Id(2)));

            // Re-adding 3 does not move it up. The order stays 3, 1, 4; once 4 is removed and 5 is
            // added, 6 pushes out 3 rather than 1.
            cache.Add(new Id(3), "three again");
            cache.Remove(new Id(4));
            cache.Add(new Id(5), "five");
            cache.Add(new Id(6), "six");

            Assert.False(cache.Contains(new Id(3)));
            Assert.Equal("one", cache.Get(new Id(1)));
            Assert.Equal("five", cache.Get(new Id(5)));
            Assert.Equal("six", cache.Get(new Id(6)));
            Assert.Equal(3, cache.Count);
        }

        [Fact]
        public void CostLimitedCacheReadingTheNewestEntryKeepsTheEvictionOrder()
        {
            var cache = new Id2ObjectCostLimitedCache(2);
            cache.Add(new Id(1), "one");
            cache.Add(new Id(2), "two");

            // Reading the newest entry leaves it newest. 3 then evicts 1, and 4 evicts 2, which by
            // now is older than 3.
            Assert.Equal("two", cache[new Id(2)]);
            cache.Add(new Id(3), "three");
            cache.Add(new Id(4), "four");

            Assert.False(cache.Contains(new Id(2)));
            Assert.True(cache.Contains(new Id(3)));
            Assert.True(cache.Contains(new Id(4)));
        }

        /// <summary>
        /// A minimal data object with only an id, enough for the object caches under test.
        /// </summary>
        private sealed class Entry : StObject.Data
        {
            public Entry(long id) : base(new Id(id)) { }
        }

        private static object create(string type, params object[] args)
        {
            // The cache types live in the assembly of Host under the client namespace. Non-public
            // binding is included so that constructors which are not public can be used.
            return Activator.CreateInstance(typeof(Host).Assembly.GetType("SCHEMA.ST4.Index.Core.Client." + type),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        private static object call(object target, string method, params object[] args)
        {
            // GetMethod finds public methods by name only, so a method with overloads of that name
            // would throw AmbiguousMatchException.
            return target.GetType().GetMethod(method).Invoke(target, args);
        }

        [Fact]
        public void BucketCachesKeepOneEntryPerIdWhenAnEarlierSlotOfTheBucketWasFreed()
        {
            // With capacity 100 there are 16 buckets, so ids 1 and 17 share one.
            var objects = (IObjectCollection)create("StandAloneCostLimitedCache", 100);
            StObject.Data fresh = new Entry(17);
            // 1 and 17 fall into the same bucket. Removing 1 frees the earlier slot, and setting
            // 17 again must replace its entry rather than fill that slot with a second copy.
            objects.Set(new Entry(1));
            objects.Set(new Entry(17));
            call(objects, "Remove", new Id(1));
            objects.Set(fresh);
            Assert.Equal(1, objects.Count);
            Assert.Same(fresh, objects.Get(new Id(17)));
            call(objects, "Remove", new Id(17));
            Assert.Null(objects.Get(new Id(17)));

            object values = create("CostLimitedObjectCache2", 100);
            call(values, "Set", new Id(1), "one");
            call(values, "Set", new Id(17), "old");
            call(values, "Remove", new Id(1));
            call(values, "Set", new Id(17), "new");
            // The same check for the value cache, with its count read through the property getter.
            Assert.Equal(1, call(values, "get_Count"));
            call(values, "Remove", new Id(17));
            Assert.Null(call(values, "Get", new Id(17)));
        }

        [Fact]
        public void GetObjectCacheEnumeratesOnlyTheObjectsAddedSinceCheckSize()
        {
            var cache = (IObjectCollection)create("StandAloneGetObjectCache", create("StandAloneCostLimitedCache", 100));
            StObject.Data last = new Entry(3);
            cache.Add(new Entry(1));
            cache.Add(new Entry(2));
            // CheckSize starts a new round, so the entries added before it are no longer
            // enumerated.
            call(cache, "CheckSize");
            cache.Add(last);
            Assert.Equal(new[] { last }, cache);
            // Both the generic and the non-generic enumeration must return only the object added
            // after CheckSize.
            Assert.Equal(new object[] { last }, ((IEnumerable)cache).OfType<object>());
        }

        [Fact]
        public void CostLimitedCacheOfOneEntryStaysWithinItsLimitAfterRemovingTheNewest()
        {
            var cache = new Id2ObjectCostLimitedCache(1);
            cache.Add(new Id(1), "one");
            // With a limit of one, adding 2 evicts 1. After 2 is removed, 3 and then 4 must still
            // keep the cache to a single entry.
            cache.Add(new Id(2), "two");
            cache.Remove(new Id(2));
            cache.Add(new Id(3), "three");
            cache.Add(new Id(4), "four");

            Assert.False(cache.Contains(new Id(3)));
            Assert.Equal("four", cache.Get(new Id(4)));
            Assert.Equal(1, cache.Count);
        }

        [Fact]
        public void CostLimitedCacheEnumeratesTheCachedObjects()
        {
            var cache = new Id2ObjectCostLimitedCache(3);
            cache.Add(new Id(1), "one");
            cache.Add(new Id(2), "two");

            var values = new List<object>();
            foreach (object value in cache)
                values.Add(value);
            // Enumeration gives the cached values in no fixed order, so they are sorted before
            // comparing.
            Assert.Equal(new object[] { "one", "two" }, values.OrderBy(v => v));
        }

        [Fact]
        public void LongHashAddsEachValueOnce()
        {
            var values = new LongHash();
            // Add returns the new value's index in insertion order, or -1 for a duplicate.
            // Enumeration follows the same order.
            Assert.Equal(0, values.Add(5L));
            Assert.Equal(1, values.Add(9L));
            Assert.Equal(-1, values.Add(5L));
            Assert.Equal(new object[] { 5L, 9L }, values.Cast<object>());
        }

        [Fact]
        public void FifoQueueDequeuesInOrderAndCirclesTheFrontToTheBack()
        {
            var queue = new FifoQueue();
            queue.Add("a");
            queue.Add("b");
            queue.Add("c");

            Assert.Equal("a", queue.Dequeue());
            // Circle moves the front item to the back and returns it: after a is dequeued, b and c
            // become c and b.
            Assert.Equal("b", queue.Circle());
            Assert.Equal(new object[] { "c", "b" }, queue.Cast<object>());
            Assert.Equal(2, queue.Count);
            Assert.Equal("c", queue.Dequeue());
            Assert.Equal("b", queue.Circle());
            Assert.Equal("b", queue.Dequeue());
            // On an empty queue, Dequeue and Circle return null. Adding null raises ICAS0035.
            Assert.Null(queue.Dequeue());
            Assert.Null(queue.Circle());
            Assert.Equal(0, queue.Count);
            Assert.Equal("ICAS0035", key(() => queue.Add(null)));
        }

        [Fact]
        public void FifoQueueRemoveDropsEveryOccurrenceAndKeepsTheBackOfTheQueue()
        {
            var queue = new FifoQueue();
            foreach (string item in new[] { "x", "x", "b", "x", "c", "x" })
                queue.Add(item);

            // Remove drops all four x's, and an Add that follows still goes to the back, after c.
            queue.Remove("x");
            queue.Add("d");

            Assert.Equal(3, queue.Count);
            Assert.Equal(new object[] { "b", "c", "d" }, queue.Cast<object>());

            queue.Remove("b");
            queue.Remove("c");
            queue.Remove("d");
            // After everything has been removed, the queue accepts new items and hands them out
            // normally.
            queue.Add("e");
            Assert.Equal("e", queue.Dequeue());
            Assert.Null(queue.Dequeue());
        }

        [Fact]
        public void FifoQueueEnumeratorResetRestartsTheWalkAndKeepsTheQueue()
        {
            var queue = new FifoQueue();
            queue.Add("a");
            queue.Add("b");
            System.Collections.IEnumerator walk = queue.GetEnumerator();
            walk.MoveNext();
            walk.MoveNext();

            // Reset after two moves starts the walk again from "a" and does not consume the queue.
            walk.Reset();

            Assert.True(walk.MoveNext());
            Assert.Equal("a", walk.Current);
            Assert.Equal(2, queue.Count);
        }

        public static void CombineNodesOfOneDataValue()
        {
            SCHEMA.ST4.Index.Core.Client.Client client = SCHEMA.ST4.Index.Core.Client.Client.CreateInstance(Scenario.Information);
            // Needs the client created above, since the data value is loaded from the ObjectStore.
            DataValue value = (DataValue)ObjectStore.GetObjectById(new Id(322));
            DataValueNodesCombination combination = new DataValueNodesCombination(5);
            Id first = new Id(102), second = new Id(103), other = new Id(101);
            combination.Add(first, value.Id);
            // Removing node 101, which was never added, leaves 102 in place.
            combination.Remove(other, value.Id);
            Scenario.Set("keptByOther", combination.Exists(first, value));
            combination.Add(second, value.Id);
            // Adding 103 twice lists it only once.
            combination.Add(second, value.Id);
            Scenario.Set("both", string.Join(",", combination[value].Cast<Id>().Select(id => id.GetValue())));
            combination.Remove(first, value.Id);
            Scenario.Set("left", string.Join(",", combination[value].Cast<Id>().Select(id => id.GetValue())));
            Scenario.Set("firstGone", !combination.Exists(first, value) && combination.Exists(second, value));
            // Removing by the data value's id alone drops the whole entry, so the indexer returns
            // null.
            combination.Remove(value.Id);
            Scenario.Set("none", combination[value] == null);
            client.Dispose();
        }

        [Fact]
        public void DataValueNodesCombinationTracksTheNodesOfADataValue()
        {
            using (Scenario scenario = new Scenario(DatabaseTests.Classes + DatabaseTests.Version1))
            {
                Dictionary<string, object> result = scenario.Run(CombineNodesOfOneDataValue);
                Assert.True((bool)result["keptByOther"]);
                Assert.Equal("102,103", result["both"]);
                Assert.Equal("103", result["left"]);
                Assert.True((bool)result["firstGone"]);
                Assert.True((bool)result["none"]);
            }
        }
    }
}
