using System;
using System.Threading;
using Microsoft.ComplexEventProcessing;
using Microsoft.ComplexEventProcessing.Adapters;

namespace StreamInsight.Samples.InputAdapters.DataSimulator
{
    /// <summary>
    /// This adapter produces a point event stamped with the current local time every EventInterval
    /// milliseconds until stopped or the queue fills.
    /// </summary>
    public class SimulatedDataPointInput<TPayload> : TypedPointInputAdapter<TPayload>
    {
        private SimulatedDataInputConfig _config;

        public SimulatedDataPointInput(SimulatedDataInputConfig config)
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

        private  void ProduceEvents()
        {
            PointEvent<TPayload> evt = null;
            EnqueueOperationResult enqueueResult = EnqueueOperationResult.Full;

            while (true)
            {
                // Check for a Stop input adapter command from the server.
                if (AdapterState.Stopping == AdapterState)
                {
                    Stopped();
                    return;
                }

                // A null result means no event could be allocated yet. The loop retries at once
                // without sleeping and re-checks the Stopping state on each pass.
                evt = CreateInsertEvent();
                if (null == evt)
                {
                    continue;
                }

                // Set the event start time.
                evt.StartTime = DateTime.Now;
                // Set the event payload data.
                evt.Payload = (TPayload)Activator.CreateInstance(typeof(TPayload));
                if (evt.Payload is IRandomInit)
                    (evt.Payload as IRandomInit).Init();

                // Enqueue the inserted event into the Adapter input queue.
                enqueueResult = Enqueue(ref evt);
                // When the queue is full, the event is released and the adapter calls Ready and
                // returns. The engine calls Resume later, which restarts this loop. The event that
                // was dropped is not sent again.
                if (EnqueueOperationResult.Full == enqueueResult)
                {
                    ReleaseEvent(ref evt);

                    //The behavior of the adapter when the queue is full is left up to the adapter developer. 
                    //Here we simply ignored the event; another option would be to retry.
                    Ready();
                    return;
                }

                // EventInterval is in milliseconds. A negative value other than -1 makes
                // Thread.Sleep throw, and -1 blocks indefinitely.
                Thread.Sleep(_config.EventInterval);
            }
        }
    }

    public class SimulatedDataEdgeInput<TPayload> : TypedEdgeInputAdapter<TPayload>
    {
        private SimulatedDataInputConfig _config;

        private EdgeType _edgeType = EdgeType.Start;
        public SimulatedDataEdgeInput(SimulatedDataInputConfig config)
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

        private  void ProduceEvents()
        {
            EdgeEvent<TPayload> evt = null;
            EnqueueOperationResult enqueueResult = EnqueueOperationResult.Full;

            DateTimeOffset lastStartTime = default(DateTimeOffset);
            TPayload lastPayload = default(TPayload);
            // The state is reset on every Start or Resume, so a run never begins with an End edge.
            // If the queue filled after a Start was enqueued, that Start is left open when the
            // adapter resumes.
            _edgeType = EdgeType.Start;

            while (true)
            {
                // Check for a Stop input adapter command from the server.
                if (AdapterState.Stopping == AdapterState)
                {
                    Stopped();
                    return;
                }

                evt = CreateInsertEvent(_edgeType);
                if (null == evt)
                {
                    continue;
                }

                // Edges alternate Start then End. The End edge must carry the same start time and
                // payload as its Start so the engine can match the pair. Changing either value
                // orphans the open edge.
                if (_edgeType == EdgeType.Start)
                {
                    // Set the event start time.
                    evt.StartTime = DateTime.Now;
                    // Set the event payload data.
                    evt.Payload = (TPayload)Activator.CreateInstance(typeof(TPayload));
                    if (evt.Payload is IRandomInit)
                        (evt.Payload as IRandomInit).Init();

                    lastPayload = evt.Payload;
                    lastStartTime = evt.StartTime;

                    _edgeType = EdgeType.End;
                }
                else
                {
                    evt.StartTime = lastStartTime;
                    // Set the event end time.
                    evt.EndTime = DateTime.Now;
                    // Set the event payload data.
                    evt.Payload = lastPayload;

                    _edgeType = EdgeType.Start;
                }
                // Enqueue the inserted event into the Adapter input queue.
                enqueueResult = Enqueue(ref evt);
                // If the rejected event was an End edge, _edgeType has already flipped back to
                // Start. The matching Start stays open, and the next run begins with a new Start.
                if (EnqueueOperationResult.Full == enqueueResult)
                {
                    ReleaseEvent(ref evt);

                    //The behavior of the adapter when the queue is full is left up to the adapter developer. 
                    //Here we simply ignored the event; another option would be to retry.
                    Ready();
                    return;
                }

                Thread.Sleep(_config.EventInterval);
            }
        }
    }

    public class SimulatedDataIntervalInput<TPayload> : TypedIntervalInputAdapter<TPayload>
    {
        private SimulatedDataInputConfig _config;

        public SimulatedDataIntervalInput(SimulatedDataInputConfig config)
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

        private  void ProduceEvents()
        {
            IntervalEvent<TPayload> evt = null;
            EnqueueOperationResult enqueueResult = EnqueueOperationResult.Full;

            while (true)
            {
                // Check for a Stop input adapter command from the server.
                if (AdapterState.Stopping == AdapterState)
                {
                    Stopped();
                    return;
                }

                evt = CreateInsertEvent();
                if (null == evt)
                {
                    continue;
                }

                // Set the event start time.
                evt.StartTime = DateTime.Now;
                // Set the event end time.
                evt.EndTime = evt.StartTime + TimeSpan.FromMilliseconds(_config.EventInterval);
                // Set the event payload data.
                evt.Payload = (TPayload)Activator.CreateInstance(typeof(TPayload));
                if (evt.Payload is IRandomInit)
                    (evt.Payload as IRandomInit).Init();

                // Enqueue the inserted event into the Adapter input queue.
                enqueueResult = Enqueue(ref evt);
                if (EnqueueOperationResult.Full == enqueueResult)
                {
                    ReleaseEvent(ref evt);

                    //The behavior of the adapter when the queue is full is left up to the adapter developer. 
                    //Here we simply ignored the event; another option would be to retry.
                    Ready();
                    return;
                }

                // Sleeping twice the interval while each interval spans one interval leaves a gap
                // of about one interval between events. With EventInterval 500, an event covers 0
                // to 500 ms and the next starts near 1000 ms.
                Thread.Sleep(_config.EventInterval * 2);
            }
        }
    }

    public class SimulatedDataInputFactory : ITypedInputAdapterFactory<SimulatedDataInputConfig>,
    ITypedDeclareAdvanceTimeProperties<SimulatedDataInputConfig>
    {
        public InputAdapterBase Create<TPayload>(SimulatedDataInputConfig configInfo, EventShape eventShape)
        {
            InputAdapterBase adapter = null;
            // Check the eventShape argument to see if adapter should be an edge, interval or point adapter.
            switch (eventShape)
            {
                case EventShape.Edge:
                    adapter = new SimulatedDataEdgeInput<TPayload>(configInfo);
                    break;

                case EventShape.Interval:
                    adapter = new SimulatedDataIntervalInput<TPayload>(configInfo);
                    break;

                case EventShape.Point:
                    adapter = new SimulatedDataPointInput<TPayload>(configInfo);
                    break;
            }

            return adapter;
        }

        public void Dispose()
        {
        }

        #region ITypedDeclareAdvanceTimeProperties<SimulatedDataInputConfig> Members

        /// <summary>
        /// The engine inserts a CTI after every CtiFrequency events, with zero delay. The Adjust
        /// policy moves events that violate a CTI forward instead of dropping them.
        /// </summary>
        public AdapterAdvanceTimeSettings DeclareAdvanceTimeProperties<TPayload>(SimulatedDataInputConfig configInfo, EventShape eventShape)
        {
            return new AdapterAdvanceTimeSettings(
                new AdvanceTimeGenerationSettings(configInfo.CtiFrequency, TimeSpan.Zero),
                AdvanceTimePolicy.Adjust);
        }

        #endregion
    }

    /// <summary>
    /// CtiFrequency counts events between time advances. EventInterval is the pause between events
    /// in milliseconds; the interval adapter also uses it as each event's duration.
    /// </summary>
    public struct SimulatedDataInputConfig
    {
        public UInt32 CtiFrequency { get; set; }
        public int EventInterval { get; set; }
    }

    /// <summary>
    /// Payload types implement this to fill themselves with random values after construction.
    /// </summary>
    public interface IRandomInit
    {
        void Init();
    }
}
