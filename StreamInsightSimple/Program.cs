/*
 * Builds a StreamInsight pipeline that feeds generated sensor readings as point events through an
 * unchanged LINQ projection into two trace outputs. One stream definition is bound twice with
 * ToQuery, giving two queries that differ only in trace name. Both queries run until the user
 * presses Enter, then both are stopped before the program waits for a final Enter. Any exception
 * during setup or running is printed, and the server is disposed when the using block ends.
 */
using System;
using Microsoft.ComplexEventProcessing;
using Microsoft.ComplexEventProcessing.Linq;
using StreamInsight.Samples.Adapters.DataGenerator;
using StreamInsight.Samples.Adapters.OutputTracer;

namespace StreamInsightSimple
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Every application, stream and query below is created on this server, so they can
            // only be used inside this using block.
            using (var server = Server.Create("Default"))
            {
                // With these values the existing comment's rule holds, since the variance of 450
                // does not exceed the interval of 500.
                var generatorConfig = new GeneratorConfig
                {
                    CtiFrequency = 1, //Cti event frequency in seconds. A value of 0 indicates no cti events
                    EventInterval = 500, //Data event frequency in milliseconds. Must be >= 0
                    EventIntervalVariance = 450, //Variance in ms of time between events. Must be <= EventInterval
                    DeviceCount = 5, //Number of sensors
                    MaxValue = 100 //Maximum range of sensor values. Sensor values will vary between 0 and this value
                };

                // The two tracer configs differ only in TraceName, which is what lets the two
                // queries' output be told apart.
                var tracerConfig = new TracerConfig
                {
                    DisplayCtiEvents = false,
                    SingleLine = true,
                    TraceName = "Passthru",
                    TracerKind = TracerKind.Trace
                };

                var tracerConfig2 = new TracerConfig
                {
                    DisplayCtiEvents = false,
                    SingleLine = true,
                    TraceName = "Passthru2",
                    TracerKind = TracerKind.Trace
                };


                try
                {
                    var application = server.CreateApplication("DeviceReadings");

                    // This only defines the input; nothing is generated until a query bound to it
                    // is started.
                    var rawEvents = CepStream<GeneratedEvent>.Create("input",
                                                                     typeof (GeneratorFactory),
                                                                     generatorConfig,
                                                                     EventShape.Point);

                    // The identity projection passes every event through unchanged and is the
                    // single definition that both queries bind.
                    var passThruStream = from e in rawEvents
                                         select e;

                    var query = passThruStream.ToQuery(application,
                                                       "PassThru",
                                                       string.Empty,
                                                       typeof (TracerFactory),
                                                       tracerConfig,
                                                       EventShape.Point,
                                                       StreamEventOrder.FullyOrdered);

                    // A second ToQuery on the same stream makes a separate query with its own
                    // output config.
                    var query2 = passThruStream.ToQuery(application,
                                                       "PassThru2",
                                                       string.Empty,
                                                       typeof(TracerFactory),
                                                       tracerConfig2,
                                                       EventShape.Point,
                                                       StreamEventOrder.FullyOrdered);

                    query.Start();
                    query2.Start();

                    // Both queries keep running while this call blocks waiting for Enter.
                    Console.ReadLine();

                    query.Stop();
                    query2.Stop();

                    Console.WriteLine("Query stopped. Press enter to exit application.");
                    Console.ReadLine();
                }
                catch (Exception ex)
                {
                    // The exception is printed and the program waits for Enter before the server
                    // is disposed.
                    Console.WriteLine(ex);
                    Console.ReadLine();
                }
            }
        }
    }
}
