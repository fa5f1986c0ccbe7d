using System;
using System.Threading;
using Microsoft.ComplexEventProcessing;
using Microsoft.ComplexEventProcessing.Adapters;

namespace StreamInsight.Samples.Adapters.DataGenerator
{
    /// <summary>
    /// CtiFrequency is in seconds (0: no CTIs). EventInterval, in milliseconds, varies either way by up
    /// to EventIntervalVariance. Readings come from DeviceCount sensors and lie between 0 and MaxValue.
    /// </summary>
    public struct GeneratorConfig
    {
        public int CtiFrequency { get; set; }
        public int EventInterval { get; set; }
        public int EventIntervalVariance { get; set; }
        public int DeviceCount { get; set; }
        public int MaxValue { get; set; }
    }

    // One sensor reading.
    public class GeneratedEvent
    {
        public int DeviceId { get; set; }
        public double Value { get; set; }
    }

    public class GeneratorFactory : ITypedInputAdapterFactory<GeneratorConfig>
    {
        public InputAdapterBase Create<TPayload>(GeneratorConfig configInfo, EventShape eventShape)
        {
            return new GeneratorInput(configInfo);
        }
    }

    /// <summary>
    /// This adapter produces a reading of a random sensor, stamped now, about every EventInterval
    /// milliseconds, and a CTI every CtiFrequency seconds, until stopped or the queue fills.
    /// </summary>
    public class GeneratorInput : TypedPointInputAdapter<GeneratedEvent>
    {
        private GeneratorConfig _config;
        private Random _random = new Random();
        private DateTimeOffset _lastCti = DateTimeOffset.MinValue;

        public GeneratorInput(GeneratorConfig config)
        {
            _config = config;
        }

        public override void Resume()
        {
            ProduceEvents();
        }

        public override void Start()
        {
            ProduceEvents();
        }

        private void ProduceEvents()
        {
            while (true)
            {
                // Check for a Stop input adapter command from the server.
                if (AdapterState.Stopping == AdapterState)
                {
                    Stopped();
                    return;
                }

                DateTimeOffset now = DateTimeOffset.Now;
                if (_config.CtiFrequency > 0 && now - _lastCti >= TimeSpan.FromSeconds(_config.CtiFrequency))
                {
                    if (EnqueueOperationResult.Full == EnqueueCtiEvent(now))
                    {
                        Ready();
                        return;
                    }
                    _lastCti = now;
                }

                PointEvent<GeneratedEvent> evt = CreateInsertEvent();
                evt.StartTime = now;
                evt.Payload = new GeneratedEvent
                {
                    DeviceId = _random.Next(_config.DeviceCount),
                    Value = _random.NextDouble() * _config.MaxValue
                };

                // When the queue is full, the event is released and the adapter returns until there is room.
                if (EnqueueOperationResult.Full == Enqueue(ref evt))
                {
                    ReleaseEvent(ref evt);
                    Ready();
                    return;
                }

                Thread.Sleep(_config.EventInterval + _random.Next(-_config.EventIntervalVariance, _config.EventIntervalVariance + 1));
            }
        }
    }
}
