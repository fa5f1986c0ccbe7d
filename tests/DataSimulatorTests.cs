/*
 * Drives the simulated-data input adapter in each shape for about a second, traces it, and checks
 * the traced fields: the spacing of points, the pairing of edges, the length and spacing of
 * intervals, where CTIs fall, and that a full queue does not stall the adapter. Run turns each
 * trace record into a field map keyed by names such as StartTime, Value and Kind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.ComplexEventProcessing;
using StreamInsight.Samples.InputAdapters.DataSimulator;
using StreamInsight.Samples.InputAdapters.DataSimulator.Example;
using Xunit;

namespace Tests
{
    public class DataSimulatorTests
    {
        // A payload without IRandomInit, slow enough to trace that the queue fills.
        public class SlowReading
        {
            /// <summary>
            /// Format reads each payload property by reflection, so every traced insert costs at
            /// least a millisecond; with no event interval the adapter outruns the tracer and fills
            /// the 100-slot queue.
            /// </summary>
            public int Value => Sleep();

            private static int Sleep()
            {
                Thread.Sleep(1);
                return 0;
            }
        }

        private static List<Dictionary<string, string>> Run<TPayload>(EventShape shape, int eventInterval, int milliseconds, uint ctiFrequency = 0)
        {
            var config = new SimulatedDataInputConfig { CtiFrequency = ctiFrequency, EventInterval = eventInterval };
            var stream = CepStream<TPayload>.Create("input", typeof(SimulatedDataInputFactory), config, shape);
            return Tracing.Query(stream, shape, milliseconds).Select(Tracing.Fields).ToList();
        }

        [Fact]
        public void Points_come_EventInterval_apart_with_payloads_filled_by_Init()
        {
            var points = Run<Reading>(EventShape.Point, 100, 1000);

            Assert.True(points.Count >= 5);
            Assert.Contains(points, point => point["Value"] != "0");
            for (int i = 1; i < points.Count; i++)
                Assert.InRange(Tracing.Milliseconds(points[i - 1]["StartTime"], points[i]["StartTime"]), 99, 190);
        }

        [Fact]
        public void Edges_come_in_pairs_whose_End_carries_its_Start()
        {
            var edges = Run<Reading>(EventShape.Edge, 100, 1000);

            Assert.True(edges.Count >= 4);
            // Stepping by two pairs each Start with the End after it; a Start left unpaired when
            // the run stops is skipped.
            for (int i = 0; i + 1 < edges.Count; i += 2)
            {
                Assert.Equal("Start", edges[i]["EdgeType"]);
                Assert.Equal("End", edges[i + 1]["EdgeType"]);
                Assert.Equal(edges[i]["StartTime"], edges[i + 1]["StartTime"]);
                Assert.Equal(edges[i]["Value"], edges[i + 1]["Value"]);
                Assert.InRange(Tracing.Milliseconds(edges[i]["StartTime"], edges[i + 1]["EndTime"]), 99, 190);
            }
        }

        [Fact]
        public void Intervals_last_EventInterval_and_start_twice_that_apart()
        {
            var intervals = Run<Reading>(EventShape.Interval, 100, 1000);

            Assert.True(intervals.Count >= 3);
            for (int i = 0; i < intervals.Count; i++)
            {
                Assert.Equal(100, Tracing.Milliseconds(intervals[i]["StartTime"], intervals[i]["EndTime"]));
                if (i > 0)
                    Assert.InRange(Tracing.Milliseconds(intervals[i - 1]["StartTime"], intervals[i]["StartTime"]), 199, 290);
            }
        }

        [Fact]
        public void A_cti_follows_every_CtiFrequency_events_at_the_start_of_the_last()
        {
            var events = Run<Reading>(EventShape.Point, 50, 1000, ctiFrequency: 3);

            Assert.True(events.Count >= 8);
            for (int i = 0; i < events.Count; i++)
            {
                // With ctiFrequency 3 the kinds run Insert, Insert, Insert, Cti, so indices 3, 7
                // and 11 hold CTIs, each stamped with the start of the insert before it.
                Assert.Equal(i % 4 == 3 ? "Cti" : "Insert", events[i]["Kind"]);
                if (i % 4 == 3)
                    Assert.Equal(events[i - 1]["StartTime"], events[i]["StartTime"]);
            }
        }

        [Fact]
        public void With_no_interval_the_adapter_goes_on_after_the_queue_fills_and_still_stops()
        {
            // The queue holds 100 events, so twice that many reach the tracer only if the adapter is
            // resumed after it was refused.
            var events = Run<SlowReading>(EventShape.Point, 0, 1000);

            Assert.True(events.Count > 200);
            Assert.All(events, point => Assert.Equal("0", point["Value"]));
        }
    }
}
