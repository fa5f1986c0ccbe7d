// A plain stand-in for the event-processing engine, which no registry serves. It is not the engine:
// it holds only what this project calls, and runs each query as its input adapter feeding its output
// adapter through one bounded queue, with the CTIs that the input factory declares.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.ComplexEventProcessing.Adapters;

namespace Microsoft.ComplexEventProcessing
{
    public enum EventShape { Interval, Edge, Point }
    public enum EventKind { Insert, Cti }
    public enum EdgeType { Start, End }
    public enum StreamEventOrder { FullyOrdered }

    public sealed class Server : IDisposable
    {
        public static Server Create(string instanceName) => new Server();
        public Application CreateApplication(string name) => new Application();
        public void Dispose() { }
    }

    public sealed class Application { }

    public abstract class TypedEvent<TPayload>
    {
        internal DateTimeOffset End;
        internal EdgeType Edge;

        public EventKind EventKind { get; internal set; }
        public DateTimeOffset StartTime { get; set; }
        public TPayload Payload { get; set; }
    }

    public sealed class PointEvent<TPayload> : TypedEvent<TPayload> { }

    public sealed class IntervalEvent<TPayload> : TypedEvent<TPayload>
    {
        public DateTimeOffset EndTime { get => End; set => End = value; }
    }

    public sealed class EdgeEvent<TPayload> : TypedEvent<TPayload>
    {
        public EdgeType EdgeType { get => Edge; internal set => Edge = value; }
        public DateTimeOffset EndTime { get => End; set => End = value; }
    }

    // A stream: the input adapter its events come from, and the projection of their payloads.
    public sealed class CepStream<TPayload>
    {
        internal Binding Source;
        internal Func<object, object> Projection;

        public static CepStream<TPayload> Create(string streamName, Type inputAdapterFactoryType, object adapterConfig, EventShape eventShape)
        {
            return new CepStream<TPayload> { Source = new Binding(inputAdapterFactoryType, typeof(TPayload), adapterConfig, eventShape), Projection = payload => payload };
        }
    }

    // An adapter factory type bound to a payload type, a configuration and an event shape.
    internal sealed record Binding(Type FactoryType, Type PayloadType, object Config, EventShape Shape)
    {
        private object _factory;

        // Calls the factory's method of the given generic interface; null where the factory lacks it.
        internal object Call(Type factoryInterface, string method)
        {
            return FactoryType.GetInterface(factoryInterface.Name)?.GetMethod(method)
                .MakeGenericMethod(PayloadType).Invoke(_factory ??= Activator.CreateInstance(FactoryType), new[] { Config, Shape });
        }
    }

    internal sealed record Item(EventKind Kind, DateTimeOffset Start, DateTimeOffset End, EdgeType Edge, object Payload);

    // A query runs its own input adapter into its own output adapter through a bounded queue, with the
    // declared CTIs. Every change of the queue or of an adapter's state is made under its lock, and pulsed.
    public sealed class Query
    {
        private const int Capacity = 100;
        internal Binding Input;
        internal Func<object, object> Projection;
        internal Binding Output;
        private readonly Queue<Item> _queue = new Queue<Item>();
        private AdvanceTimeGenerationSettings _ctis;
        private AdapterBase _input;
        private AdapterBase _output;
        private long _inserts;
        private DateTimeOffset _lastCti = DateTimeOffset.MinValue;

        // Creates the adapters and starts each on a thread of its own.
        public void Start()
        {
            _ctis = ((AdapterAdvanceTimeSettings)Input.Call(typeof(ITypedDeclareAdvanceTimeProperties<>), "DeclareAdvanceTimeProperties"))?.GenerationSettings;
            _input = (InputAdapterBase)Input.Call(typeof(ITypedInputAdapterFactory<>), "Create");
            _output = (OutputAdapterBase)Output.Call(typeof(ITypedOutputAdapterFactory<>), "Create");
            _input.Query = _output.Query = this;
            Run(_input.Start);
            Run(_output.Start);
        }

        internal EnqueueOperationResult Put(Item item)
        {
            lock (_queue)
            {
                if (_queue.Count >= Capacity)
                    return EnqueueOperationResult.Full;

                if (item.Kind == EventKind.Cti)
                    _lastCti = item.Start;
                else // The Adjust policy: an insert that starts before the last CTI is moved forward to it.
                    item = item with { Start = item.Start < _lastCti ? _lastCti : item.Start, Payload = Projection(item.Payload) };
                _queue.Enqueue(item);

                if (item.Kind == EventKind.Insert && _ctis != null && _ctis.EventCount > 0 && ++_inserts % _ctis.EventCount == 0)
                {
                    _lastCti = item.Start - _ctis.Delay;
                    _queue.Enqueue(new Item(EventKind.Cti, _lastCti, default, default, null));
                }
                Monitor.PulseAll(_queue);
                return EnqueueOperationResult.Success;
            }
        }

        internal Item Take()
        {
            lock (_queue)
            {
                Monitor.PulseAll(_queue);
                return _queue.Count == 0 ? null : _queue.Dequeue();
            }
        }

        // Resumes the adapter on a thread of its own once it can go on, or once it is to stop.
        internal void Ready(AdapterBase adapter)
        {
            Run(() =>
            {
                lock (_queue)
                {
                    while (adapter.AdapterState != AdapterState.Stopping && (adapter == _input ? _queue.Count >= Capacity : _queue.Count == 0))
                        Monitor.Wait(_queue);
                }
                adapter.Resume();
            });
        }

        internal void Stopped(AdapterBase adapter)
        {
            lock (_queue)
            {
                adapter.AdapterState = AdapterState.Stopped;
                Monitor.PulseAll(_queue);
            }
        }

        // Returns once both adapters have stopped.
        public void Stop()
        {
            lock (_queue)
            {
                _input.AdapterState = _output.AdapterState = AdapterState.Stopping;
                Monitor.PulseAll(_queue);
                while (_input.AdapterState != AdapterState.Stopped || _output.AdapterState != AdapterState.Stopped)
                    Monitor.Wait(_queue);
            }
        }

        private static void Run(Action action) => new Thread(() => action()) { IsBackground = true }.Start();
    }
}

namespace Microsoft.ComplexEventProcessing.Adapters
{
    public enum AdapterState { Running, Stopping, Stopped }
    public enum EnqueueOperationResult { Success, Full }
    public enum DequeueOperationResult { Success, Empty }
    public enum AdvanceTimePolicy { Adjust }

    public sealed record AdvanceTimeGenerationSettings(uint EventCount, TimeSpan Delay);
    public sealed record AdapterAdvanceTimeSettings(AdvanceTimeGenerationSettings GenerationSettings, AdvanceTimePolicy Policy);

    public interface ITypedInputAdapterFactory<TConfig>
    {
        InputAdapterBase Create<TPayload>(TConfig configInfo, EventShape eventShape);
    }

    public interface ITypedOutputAdapterFactory<TConfig>
    {
        OutputAdapterBase Create<TPayload>(TConfig configInfo, EventShape eventShape);
    }

    public interface ITypedDeclareAdvanceTimeProperties<TConfig>
    {
        AdapterAdvanceTimeSettings DeclareAdvanceTimeProperties<TPayload>(TConfig configInfo, EventShape eventShape);
    }

    public abstract class AdapterBase
    {
        internal Query Query;

        public AdapterState AdapterState { get; internal set; }

        public abstract void Start();
        public abstract void Resume();
        // The adapter has returned and is to be resumed when it can go on.
        public void Ready() => Query.Ready(this);
        public void Stopped() => Query.Stopped(this);
    }

    public abstract class InputAdapterBase : AdapterBase
    {
        public EnqueueOperationResult EnqueueCtiEvent(DateTimeOffset startTime)
        {
            return Query.Put(new Item(EventKind.Cti, startTime, default, default, null));
        }
    }

    public abstract class OutputAdapterBase : AdapterBase { }

    // What the point, interval and edge input adapters share.
    public abstract class TypedInputAdapter<TPayload, TEvent> : InputAdapterBase where TEvent : TypedEvent<TPayload>, new()
    {
        public TEvent CreateInsertEvent() => new TEvent();

        // On Success the engine owns the event, and the reference is cleared.
        public EnqueueOperationResult Enqueue(ref TEvent evt)
        {
            EnqueueOperationResult result = Query.Put(new Item(evt.EventKind, evt.StartTime, evt.End, evt.Edge, evt.Payload));
            if (result == EnqueueOperationResult.Success)
                evt = null;
            return result;
        }

        public void ReleaseEvent(ref TEvent evt) => evt = null;
    }

    public abstract class TypedPointInputAdapter<TPayload> : TypedInputAdapter<TPayload, PointEvent<TPayload>> { }

    public abstract class TypedIntervalInputAdapter<TPayload> : TypedInputAdapter<TPayload, IntervalEvent<TPayload>> { }

    public abstract class TypedEdgeInputAdapter<TPayload> : TypedInputAdapter<TPayload, EdgeEvent<TPayload>>
    {
        public EdgeEvent<TPayload> CreateInsertEvent(EdgeType edgeType) => new EdgeEvent<TPayload> { EdgeType = edgeType };
    }

    // An output adapter for any shape: each event is handed on in the shape TEvent.
    public abstract class TypedOutputAdapter<TPayload, TEvent> : OutputAdapterBase where TEvent : TypedEvent<TPayload>, new()
    {
        public DequeueOperationResult Dequeue(out TEvent evt)
        {
            Item item = Query.Take();
            evt = item == null ? null : new TEvent { EventKind = item.Kind, StartTime = item.Start, End = item.End, Edge = item.Edge,
                                                     Payload = item.Payload is TPayload payload ? payload : default };
            return evt == null ? DequeueOperationResult.Empty : DequeueOperationResult.Success;
        }

        public void ReleaseEvent(ref TEvent evt) => evt = null;
    }
}

namespace Microsoft.ComplexEventProcessing.Linq
{
    public static class CepStreamExtensions
    {
        public static CepStream<TResult> Select<TPayload, TResult>(this CepStream<TPayload> source, Func<TPayload, TResult> selector)
        {
            return new CepStream<TResult> { Source = source.Source, Projection = payload => selector((TPayload)source.Projection(payload)) };
        }

        public static Query ToQuery<TPayload>(this CepStream<TPayload> stream, Application application, string queryName,
            string queryDescription, Type outputAdapterFactoryType, object outputAdapterConfig, EventShape outputEventShape,
            StreamEventOrder eventOrder)
        {
            return new Query { Input = stream.Source, Projection = stream.Projection, Output = new Binding(outputAdapterFactoryType, typeof(TPayload), outputAdapterConfig, outputEventShape) };
        }
    }
}
