/*
 * Runs the program's entry point with the console redirected, then drives the generator straight
 * into the tracer to check its CTI timing and the tracer's multi-line layout. Generator leaves
 * DeviceCount, MaxValue and EventIntervalVariance at 0, so every reading is device 0 with value 0,
 * and each pause is exactly 100 ms.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.ComplexEventProcessing;
using StreamInsight.Samples.Adapters.DataGenerator;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        // Answers each ReadLine after a pause, as a user pressing Enter.
        private sealed class EnterAfterAWhile : TextReader
        {
            public override string ReadLine()
            {
                // The pause gives the queries time to trace readings before the blank line
                // returns.
                Thread.Sleep(1500);
                return string.Empty;
            }
        }

        private static CepStream<GeneratedEvent> Generator(int ctiFrequency) =>
            CepStream<GeneratedEvent>.Create("input", typeof(GeneratorFactory),
                new GeneratorConfig { CtiFrequency = ctiFrequency, EventInterval = 100 }, EventShape.Point);

        [Fact]
        public void Main_traces_readings_from_both_queries_until_Enter()
        {
            var console = new StringWriter();
            Console.SetOut(console);
            Console.SetIn(new EnterAfterAWhile());

            var records = Tracing.Run(() => typeof(GeneratorFactory).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));

            Assert.True(records.Count(record => record.StartsWith("Passthru: ")) >= 2);
            Assert.True(records.Count(record => record.StartsWith("Passthru2: ")) >= 2);
            Assert.All(records.Select(Tracing.Fields), fields =>
            {
                Assert.Equal("Insert", fields["Kind"]);
                Assert.InRange(int.Parse(fields["DeviceId"]), 0, 4);
                Assert.InRange(double.Parse(fields["Value"]), 0, 100);
            });
            Assert.Contains("Query stopped. Press enter to exit application.", console.ToString());
        }

        [Fact]
        public void Generator_enqueues_a_cti_every_CtiFrequency_seconds_and_none_for_0()
        {
            var ctis = Tracing.Query(Generator(1), EventShape.Point, 1500).Select(Tracing.Fields)
                .Where(fields => fields["Kind"] == "Cti").ToList();

            // The first loop enqueues a CTI at once, since the last CTI starts at MinValue; the
            // next comes once a full second has passed, so 1.5 seconds yield two.
            Assert.Equal(2, ctis.Count);
            // The time check runs only after each 100 ms pause, so the second CTI can land up to
            // about one pause late.
            Assert.InRange(Tracing.Milliseconds(ctis[0]["StartTime"], ctis[1]["StartTime"]), 1000, 1300);
            Assert.DoesNotContain(Tracing.Query(Generator(0), EventShape.Point, 500), record => record.StartsWith("Test: Cti"));
        }

        [Fact]
        public void Tracer_puts_each_field_on_a_line_of_its_own_unless_SingleLine()
        {
            // With SingleLine off, Format joins the fields with newlines; a point insert has no
            // EdgeType or EndTime, so the payload's fields follow StartTime directly.
            var lines = Tracing.Query(Generator(0), EventShape.Point, 300, singleLine: false);

            Assert.Equal("Test: Insert", lines[0]);
            Assert.StartsWith("StartTime = ", lines[1]);
            Assert.Equal("DeviceId = 0", lines[2]);
            Assert.Equal("Value = 0", lines[3]);
        }
    }
}
