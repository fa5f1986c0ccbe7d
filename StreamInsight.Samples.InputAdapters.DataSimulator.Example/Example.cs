/*
 * Runs the simulated-data input adapter into the output tracer once per event shape, with Reading
 * as the payload. The three queries run one after another, each for 1.5 seconds, inside a single
 * server that is disposed at the end.
 */
using System;
using System.Threading;
using Microsoft.ComplexEventProcessing;
using Microsoft.ComplexEventProcessing.Linq;
using StreamInsight.Samples.Adapters.OutputTracer;

namespace StreamInsight.Samples.InputAdapters.DataSimulator.Example
{
    // A payload that fills itself with a random reading.
    public class Reading : IRandomInit
    {
        private static readonly Random _random = new Random();

        public int Value { get; set; }

        public void Init()
        {
            // Next(100) yields 0 to 99, and the one static Random serves every Reading.
            Value = _random.Next(100);
        }
    }

    internal class Program
    {
        // Runs the simulated-data adapters in each shape for a while, traced in the same shape.
        private static void Main(string[] args)
        {
            using (var server = Server.Create("Default"))
            {
                var application = server.CreateApplication("SimulatedData");
                var config = new SimulatedDataInputConfig { CtiFrequency = 4, EventInterval = 200 };

                foreach (EventShape shape in new[] { EventShape.Point, EventShape.Edge, EventShape.Interval })
                {
                    // Each record begins with the shape's name, such as "Edge: Insert", so the
                    // three runs can be told apart in the trace.
                    var tracerConfig = new TracerConfig { DisplayCtiEvents = true, SingleLine = true, TraceName = shape.ToString() };
                    var query = CepStream<Reading>.Create("input", typeof(SimulatedDataInputFactory), config, shape)
                        .ToQuery(application, shape + "Query", string.Empty, typeof(TracerFactory), tracerConfig, shape,
                                 StreamEventOrder.FullyOrdered);

                    query.Start();
                    Thread.Sleep(1500);
                    // Stop blocks until both adapters have stopped, so no two shapes' queries run
                    // at once.
                    query.Stop();
                }
            }
        }
    }
}
