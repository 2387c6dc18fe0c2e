// Part of the CCT server stand-in (see CCTServer.cs), there for a Mono need: Mono's TCP listener
// shares one binary MessageEncoder among all the channels it accepts and sets each writer's
// dictionary session on it under a lock of that channel only. Two sessions written to at the same
// moment (a reply to one, a callback to another) then corrupt one of the messages. This binding
// element, just above the transport, sends every message of the listener's channels under one lock.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace Minotra.CCT.Stubs
{
    internal sealed class SerializedSendBindingElement : BindingElement
    {
        public override BindingElement Clone()
        {
            return new SerializedSendBindingElement();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IDuplexSessionChannel) && context.CanBuildInnerChannelListener<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            return (IChannelListener<TChannel>)(object)new SerializedSendListener(context.Binding, context.BuildInnerChannelListener<IDuplexSessionChannel>());
        }
    }

    /// <summary>Wraps each channel the inner listener accepts; all of them send under one lock.</summary>
    internal sealed class SerializedSendListener : ChannelListenerBase<IDuplexSessionChannel>
    {
        private readonly IChannelListener<IDuplexSessionChannel> _inner;
        private readonly object _sendLock = new object();

        public SerializedSendListener(IDefaultCommunicationTimeouts timeouts, IChannelListener<IDuplexSessionChannel> inner)
            : base(timeouts)
        {
            _inner = inner;
        }

        public override Uri Uri { get { return _inner.Uri; } }

        public override T GetProperty<T>()
        {
            return _inner.GetProperty<T>() ?? base.GetProperty<T>();
        }

        private IDuplexSessionChannel Wrap(IDuplexSessionChannel channel)
        {
            return channel == null ? null : new SerializedSendChannel(this, channel, _sendLock);
        }

        protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout) { return Wrap(_inner.AcceptChannel(timeout)); }
        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginAcceptChannel(timeout, callback, state); }
        protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result) { return Wrap(_inner.EndAcceptChannel(result)); }
        protected override bool OnWaitForChannel(TimeSpan timeout) { return _inner.WaitForChannel(timeout); }
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginWaitForChannel(timeout, callback, state); }
        protected override bool OnEndWaitForChannel(IAsyncResult result) { return _inner.EndWaitForChannel(result); }
        protected override void OnOpen(TimeSpan timeout) { _inner.Open(timeout); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginOpen(timeout, callback, state); }
        protected override void OnEndOpen(IAsyncResult result) { _inner.EndOpen(result); }
        protected override void OnClose(TimeSpan timeout) { _inner.Close(timeout); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginClose(timeout, callback, state); }
        protected override void OnEndClose(IAsyncResult result) { _inner.EndClose(result); }
        protected override void OnAbort() { _inner.Abort(); }
    }

    /// <summary>Passes everything to the accepted channel; its sends go under the listener's lock.</summary>
    internal sealed class SerializedSendChannel : ChannelBase, IDuplexSessionChannel
    {
        private readonly IDuplexSessionChannel _inner;
        private readonly object _sendLock;

        public SerializedSendChannel(ChannelManagerBase manager, IDuplexSessionChannel inner, object sendLock)
            : base(manager)
        {
            _inner = inner;
            _sendLock = sendLock;
            _inner.Faulted += delegate { Fault(); };
        }

        public IDuplexSession Session { get { return _inner.Session; } }
        public EndpointAddress LocalAddress { get { return _inner.LocalAddress; } }
        public EndpointAddress RemoteAddress { get { return _inner.RemoteAddress; } }
        public Uri Via { get { return _inner.Via; } }

        public override T GetProperty<T>()
        {
            return _inner.GetProperty<T>() ?? base.GetProperty<T>();
        }

        public void Send(Message message) { Send(message, DefaultSendTimeout); }

        public void Send(Message message, TimeSpan timeout)
        {
            lock (_sendLock)
                _inner.Send(message, timeout);
        }

        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { return BeginSend(message, DefaultSendTimeout, callback, state); }

        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            Task send = Task.Factory.StartNew(_ => Send(message, timeout), state);
            if (callback != null)
                send.ContinueWith(done => callback(done));
            return send;
        }

        public void EndSend(IAsyncResult result) { ((Task)result).GetAwaiter().GetResult(); }

        public Message Receive() { return _inner.Receive(); }
        public Message Receive(TimeSpan timeout) { return _inner.Receive(timeout); }
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) { return _inner.BeginReceive(callback, state); }
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginReceive(timeout, callback, state); }
        public Message EndReceive(IAsyncResult result) { return _inner.EndReceive(result); }
        public bool TryReceive(TimeSpan timeout, out Message message) { return _inner.TryReceive(timeout, out message); }
        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginTryReceive(timeout, callback, state); }
        public bool EndTryReceive(IAsyncResult result, out Message message) { return _inner.EndTryReceive(result, out message); }
        public bool WaitForMessage(TimeSpan timeout) { return _inner.WaitForMessage(timeout); }
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginWaitForMessage(timeout, callback, state); }
        public bool EndWaitForMessage(IAsyncResult result) { return _inner.EndWaitForMessage(result); }

        protected override void OnOpen(TimeSpan timeout) { _inner.Open(timeout); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginOpen(timeout, callback, state); }
        protected override void OnEndOpen(IAsyncResult result) { _inner.EndOpen(result); }
        protected override void OnClose(TimeSpan timeout) { _inner.Close(timeout); }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginClose(timeout, callback, state); }
        protected override void OnEndClose(IAsyncResult result) { _inner.EndClose(result); }
        protected override void OnAbort() { _inner.Abort(); }
    }
}
