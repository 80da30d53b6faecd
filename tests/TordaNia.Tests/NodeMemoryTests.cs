/*
 * Tests NodeMemory, which records per-network successes and failures for each group's nodes and
 * uses them for try order, fast-path decisions, pruning and saving. MarkOk takes network, group,
 * node, delay and time, and MarkFail takes the same without the delay; all times are plain
 * millisecond values supplied by the test. Order, CanFastPath and Prune take the current time from
 * the caller, so cooldown and age limits can be checked at their exact edges.
 */
using System.Linq;
using TordaNia.Core.Nodes;
using TordaNia.Core.Vpn;
using Xunit;

namespace TordaNia.Tests
{
    /// <summary>The order ConnectionManager tries a group's nodes in, and what it remembers between runs.</summary>
    public class NodeMemoryTests
    {
        /// <summary>
        /// The L suffix matters because 30 * Day is about 2.59 billion, which would overflow int.
        /// </summary>
        const long Day = 24L * 3600 * 1000;

        /// <summary>
        /// With no stats the nodes come out in this order, as the broken-input loop at the end
        /// shows.
        /// </summary>
        static ServerGroup Group(string key, params string[] nodeKeys)
        {
            var g = new ServerGroup { Key = key, Title = key };
            g.Nodes.AddRange(nodeKeys.Select(k => new ServerNode { Key = k, Title = k, GroupKey = key, GroupTitle = key }));
            return g;
        }

        static string Order(NodeMemory m, ServerGroup g, long now, string network) =>
            string.Join(" ", m.Order(g, now, network).Select(n => n.Key));

        [Fact]
        public void NodeOrdering_PinFirstThenRecentSuccessFailedCoolingLast()
        {
            var g = Group("de", "A", "B", "C", "D", "E");
            var m = new NodeMemory();
            m.MarkOk("wifi", "de", "C", 90, 10);
            m.MarkOk("wifi", "de", "D", 80, 50);
            m.MarkOk("wifi", "de", "B", 70, 100);   // the last success is the pin
            m.MarkFail("wifi", "de", "C", 200);
            m.MarkFail("wifi", "de", "C", 200);     // second failure in a row: C cools for ten minutes
            m.MarkFail("wifi", "de", "E", 200);     // one failure only sorts E behind A

            // B is the pin, D has a success, A is untouched, E has one failure, and C is cooling
            // down despite its earlier success.
            Assert.Equal("B D A E C", Order(m, g, 1000, "wifi"));
            Assert.Equal("B D A E C", Order(m, g, 200 + NodeMemory.CooldownMs - 1, "wifi"));
            // At exactly CooldownMs after its last failure, C stops cooling and sorts by its old
            // success, ahead of untouched A.
            Assert.Equal("B D C A E", Order(m, g, 200 + NodeMemory.CooldownMs, "wifi"));
            // Another network has no stats of its own but starts from the group's last working node.
            Assert.Equal("B A C D E", Order(m, g, 1000, "lte"));
            Assert.Equal("B", m.PinnedFor("lte", "de"));
            // A network never seen answers with the latest group used anywhere.
            Assert.Equal("de", m.LastGroupFor("never-seen"));
            // A pin that keeps failing cools like any other node.
            m.MarkFail("wifi", "de", "B", 300);
            m.MarkFail("wifi", "de", "B", 300);
            // With B cooling too, both cooling nodes go last, B ahead of C.
            Assert.Equal("D A E B C", Order(m, g, 400, "wifi"));
            // A success resets the streak.
            m.MarkOk("wifi", "de", "C", 60, 500);
            Assert.Equal(0, m.StatsFor("wifi", "de", "C").FailStreak);
            // C's success at 500 makes it the new pin.
            Assert.Equal("C D A E B", Order(m, g, 600, "wifi"));
        }

        [Fact]
        public void NodeFastPath_OnlyForThePinAndAFailedPinAfterCooldown()
        {
            var m = new NodeMemory();
            m.MarkOk("wifi", "nl", "A", 50, 0);
            m.MarkFail("wifi", "nl", "B", 0);
            Assert.True(m.CanFastPath("wifi", "nl", "A", 1));
            Assert.False(m.CanFastPath("wifi", "nl", "B", 1));
            m.MarkFail("wifi", "nl", "A", 1000);
            // One failure is enough to block the fast path until the cooldown ends, although in
            // ordering a single failure does not start a cooldown.
            Assert.False(m.CanFastPath("wifi", "nl", "A", 1000 + NodeMemory.CooldownMs - 1));
            Assert.True(m.CanFastPath("wifi", "nl", "A", 1000 + NodeMemory.CooldownMs));
        }

        [Fact]
        public void NodeMemoryPrune_ForgetsNodesUntouchedFor30DaysButNotPins()
        {
            var m = new NodeMemory();
            m.MarkOk("wifi", "de", "A", 50, 0);
            m.MarkFail("wifi", "de", "B", 0);
            m.MarkFail("wifi", "de", "C", 5);
            m.MarkFail("lte", "nl", "X", 0);

            // B was last touched at 0, so at exactly 30 days it is kept; at one millisecond more
            // it is dropped.
            m.Prune(30 * Day);
            Assert.NotNull(m.StatsFor("wifi", "de", "B"));
            m.Prune(30 * Day + 1);

            Assert.NotNull(m.StatsFor("wifi", "de", "A"));
            Assert.Null(m.StatsFor("wifi", "de", "B"));
            Assert.NotNull(m.StatsFor("wifi", "de", "C"));
            // lte|nl held only a failed node, so the whole group entry is removed.
            Assert.Null(m.GroupFor("lte", "nl"));
            // With lte's own entry gone, lte falls back to de's pin and to "de" as its last group.
            Assert.Equal("A", m.PinnedFor("lte", "de"));
            Assert.Equal("de", m.LastGroupFor("lte"));
        }

        [Fact]
        public void NodeMemoryStore_SurvivesRoundTripAndStartsCleanOnForeignOrBrokenText()
        {
            var g = Group("de", "A", "B", "C", "D");
            var m = new NodeMemory();
            m.MarkOk("wifi", "de", "C", 90, 10);
            m.MarkOk("lte", "fi", "Y", 40, 20);
            m.MarkFail("wifi", "de", "A", 30);
            m.MarkFail("wifi", "de", "A", 30);
            m.MarkFail("wifi", "de", "B", 30);

            NodeMemory back = NodeMemory.Deserialize(m.Serialize());

            // At 100, C is pinned, D is untouched, B has one failure, and A is cooling after two
            // failures at 30.
            Assert.Equal("C D B A", Order(back, g, 100, "wifi"));
            Assert.Equal(Order(m, g, 100, "office"), Order(back, g, 100, "office"));
            Assert.Equal("fi", back.LastGroupFor("lte"));
            // The unknown network gets "fi", the group of the latest success (Y at 20), even
            // though wifi's failures at 30 came later.
            Assert.Equal("fi", back.LastGroupFor("office"));
            Assert.Equal("de", back.LastGroupFor("wifi"));
            NodeStats c = back.StatsFor("wifi", "de", "C");
            // FailAt 0 and streak 0 mean C never failed.
            Assert.Equal(new long[] { 10, 0, 0, 90 }, new long[] { c.OkAt, c.FailAt, c.FailStreak, c.DelayMs });
            Assert.Equal(2, back.StatsFor("wifi", "de", "A").FailStreak);

            // Numbers written as text are read too.
            NodeStats s = NodeMemory.Deserialize("{\"groups\":{\"wifi|de\":{\"pinned\":\"B\",\"nodes\":{\"B\":{\"ok\":\"5\",\"streak\":\"1\",\"delay\":\"80\"}}}}}")
                .StatsFor("wifi", "de", "B");
            // Values stored as strings are parsed as numbers; "wifi|de" is the saved key for a
            // network and group pair.
            Assert.Equal(new long[] { 5, 1, 80 }, new long[] { s.OkAt, s.FailStreak, s.DelayMs });
            // An empty network key, cut-off JSON, plain text and null all give an empty memory, so
            // ordering falls back to group order.
            foreach (string other in new[] { "{\"last\":{\"\":\"de\"}}", "{\"groups\":", "not json", null })
            {
                NodeMemory clean = NodeMemory.Deserialize(other);
                Assert.Null(clean.LastGroupFor("wifi"));
                Assert.Equal("A B C D", Order(clean, g, 100, "wifi"));
            }
        }
    }
}
