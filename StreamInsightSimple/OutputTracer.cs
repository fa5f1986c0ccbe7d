using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Microsoft.ComplexEventProcessing;
using Microsoft.ComplexEventProcessing.Adapters;

namespace StreamInsight.Samples.Adapters.OutputTracer
{
    public enum TracerKind
    {
        Trace // Write through System.Diagnostics.Trace.
    }

    /// <summary>
    /// TraceName begins each record. SingleLine puts a record on one line, else each field on a line
    /// of its own. CTIs are traced only when DisplayCtiEvents is set.
    /// </summary>
    public struct TracerConfig
    {
        public bool DisplayCtiEvents { get; set; }
        public bool SingleLine { get; set; }
        public string TraceName { get; set; }
        public TracerKind TracerKind { get; set; }
    }

    public class TracerFactory : ITypedOutputAdapterFactory<TracerConfig>
    {
        public OutputAdapterBase Create<TPayload>(TracerConfig configInfo, EventShape eventShape)
        {
            switch (eventShape)
            {
                case EventShape.Edge:
                    return new TracerOutput<TPayload, EdgeEvent<TPayload>>(configInfo);

                case EventShape.Interval:
                    return new TracerOutput<TPayload, IntervalEvent<TPayload>>(configInfo);

                default:
                    return new TracerOutput<TPayload, PointEvent<TPayload>>(configInfo);
            }
        }
    }

    /// <summary>
    /// This adapter traces each event of the shape TEvent as one record, until the queue is empty or
    /// the adapter is stopped.
    /// </summary>
    public class TracerOutput<TPayload, TEvent> : TypedOutputAdapter<TPayload, TEvent> where TEvent : TypedEvent<TPayload>, new()
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private TracerConfig _config;

        public TracerOutput(TracerConfig config)
        {
            _config = config;
        }

        public override void Resume()
        {
            ConsumeEvents();
        }

        public override void Start()
        {
            ConsumeEvents();
        }

        private void ConsumeEvents()
        {
            TEvent evt;

            while (true)
            {
                // Check for a Stop output adapter command from the server.
                if (AdapterState.Stopping == AdapterState)
                {
                    Stopped();
                    return;
                }

                // When the queue is empty, the adapter calls Ready and returns until an event arrives.
                if (DequeueOperationResult.Empty == Dequeue(out evt))
                {
                    Ready();
                    return;
                }

                if (EventKind.Insert == evt.EventKind || _config.DisplayCtiEvents)
                    Trace.WriteLine(Format(evt));

                ReleaseEvent(ref evt);
            }
        }

        private string Format(TEvent evt)
        {
            var fields = new List<string> { _config.TraceName + ": " + evt.EventKind, "StartTime = " + evt.StartTime.ToString(TimeFormat) };
            if (EventKind.Insert == evt.EventKind)
            {
                var edge = evt as EdgeEvent<TPayload>;
                if (edge != null)
                    fields.Insert(1, "EdgeType = " + edge.EdgeType);

                if (evt is IntervalEvent<TPayload> interval)
                    fields.Add("EndTime = " + interval.EndTime.ToString(TimeFormat));
                else if (EdgeType.End == edge?.EdgeType)
                    fields.Add("EndTime = " + edge.EndTime.ToString(TimeFormat));

                foreach (PropertyInfo property in typeof(TPayload).GetProperties())
                    fields.Add(property.Name + " = " + property.GetValue(evt.Payload));
            }

            return string.Join(_config.SingleLine ? ", " : Environment.NewLine, fields);
        }
    }
}
