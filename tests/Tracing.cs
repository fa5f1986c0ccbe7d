/*
 * Captures what the output tracer writes, by adding a trace listener that writes to a string for
 * the span of an action and splitting the result into lines. Query wires a stream into a
 * CTI-showing tracer, runs it for the given time and returns those lines. Fields and Milliseconds
 * then pick single-line records apart. Trace listeners are process-wide, so tests running at once
 * would catch each other's lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.ComplexEventProcessing;
using Microsoft.ComplexEventProcessing.Linq;
using StreamInsight.Samples.Adapters.OutputTracer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Reads back what the output tracer writes.
    internal static class Tracing
    {
        // The lines traced while the action runs.
        public static List<string> Run(Action action)
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            action();
            Trace.Listeners.Remove(listener);
            // Each Trace.WriteLine ends in a newline, so a multi-line record yields one entry per
            // field, with no blank entries.
            return writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        // Runs the stream for a while into a tracer named Test that shows CTIs.
        public static List<string> Query<TPayload>(CepStream<TPayload> stream, EventShape shape, int milliseconds, bool singleLine = true)
        {
            var config = new TracerConfig { DisplayCtiEvents = true, SingleLine = singleLine, TraceName = "Test", TracerKind = TracerKind.Trace };
            var query = stream.ToQuery(Server.Create("Test").CreateApplication("Test"), "Test", string.Empty,
                typeof(TracerFactory), config, shape, StreamEventOrder.FullyOrdered);
            return Run(() =>
            {
                query.Start();
                Thread.Sleep(milliseconds);
                // Stop returns only once both adapters have stopped, so no tracing outlives the
                // listener; events still queued then are dropped, not traced.
                query.Stop();
            });
        }

        // A single-line record's fields by name, with its event kind as Kind.
        public static Dictionary<string, string> Fields(string record)
        {
            string[] parts = record.Split(", ");
            var fields = parts.Skip(1).Select(part => part.Split(" = ")).ToDictionary(pair => pair[0], pair => pair[1]);
            // The first part, such as "Test: Cti", carries the event kind after the colon.
            fields["Kind"] = parts[0].Split(": ")[1];
            return fields;
        }

        public static double Milliseconds(string from, string to) => (DateTime.Parse(to) - DateTime.Parse(from)).TotalMilliseconds;
    }
}
