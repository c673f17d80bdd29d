/*
 * Implements a Bayeux publish/subscribe client over interchangeable transports. Connect walks the
 * transport list, connecting and handshaking each until one yields a client id. The handshake then
 * sends the first /meta/connect, and every successful connect reply triggers the next. Requests
 * that need an answer (handshake, subscribe, unsubscribe, disconnect) register a completion keyed
 * by message id, which OnMessageReceived completes when the reply arrives. Publishes go through a
 * queue that a lazily started dispatch thread drains and sends in batches. Incoming data messages
 * go to per-channel handlers and MessageReceived, and server advice in any reply changes how
 * failures are retried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPAA05.Shared.DataSources;
using SharpBayeux.Transports;
using WebSocketSharp;

namespace SharpBayeux
{
    /// <summary>
    /// State, OnConnected, OnConnecting and OnDisconnected are not declared here but come through
    /// BaseConnectable; this class calls them as the transport and the handshake progress.
    /// </summary>
    public class FayeClient : BaseConnectable, IFayeClient
    {
        public event EventHandler<HandshakeEventArgs> HandshakeComplete;
        public event EventHandler<MessageReceivedArgs> MessageReceived;

        /// <summary>
        /// Loop condition of DispatchThreadFunc; set true before the thread starts and false by
        /// StopDispatchThread, which then pulses the thread so it can see the change.
        /// </summary>
        private bool _keepThreadAlive;

        /// <summary>
        /// Created on demand by Enqueue and cleared by StopDispatchThread; a thread that has died
        /// is replaced on the next Enqueue.
        /// </summary>
        private Thread _dispatchThread;

        public string ClientId { get; private set; }
        public bool RetryEnabled { get; set; }

        /// <summary>
        /// Set false under the queue lock on each Enqueue, and true by the dispatch thread after
        /// each drain, just before QueueFlushed is raised.
        /// </summary>
        public bool QueueIsEmpty { get; private set; }
        /// <summary>
        /// Raised on the dispatch thread after every pass, including passes that sent nothing, such
        /// as a wake-up caused by an incoming message.
        /// </summary>
        public event EventHandler QueueFlushed;

        protected virtual void OnQueueFlushed()
        {
            EventHandler handler = QueueFlushed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Built with no due time, so it fires only once Change gives it one; each Change call in
        /// this class sets it to Infinite, stopping it, and when it does fire ReconnectCallback
        /// renegotiates.
        /// </summary>
        private readonly Timer _reconnectTimer;

        /// <summary>
        /// Server advice: UpdateAdvice overwrites each field a reply carries, and its timeout is
        /// the default wait for request replies.
        /// </summary>
        private readonly Advice _advice = new Advice(Reconnect.Retry, TimeSpan.Zero, TimeSpan.FromSeconds(60.0));

        /// <summary>
        /// Order matters, because Connect tries these from front to back.
        /// </summary>
        private readonly List<ITransport> _availableTransports = new List<ITransport>();
        public ITransport Transport { get; private set; }

        /// <summary>
        /// Replaced at the start of each Connect and cancelled by Disconnect, which aborts a
        /// running Connect loop, a handshake in progress and a scheduled reconnect.
        /// </summary>
        private CancellationTokenSource _connectToken = new CancellationTokenSource();

        /// <summary>
        /// Message id counter; Handshake resets it to 0, so the handshake request gets id 1.
        /// </summary>
        private int _messageCounter;
        private readonly object _messageQueueLock = new object();
        private readonly object _messageCallbacksLock = new object();
        private readonly object _subscribedChannelsLock = new object();
        /// <summary>
        /// Held across awaits inside Connect, which a lock statement does not allow; only one
        /// Connect runs its transport loop at a time.
        /// </summary>
        private readonly SemaphoreSlim _connectingLock = new SemaphoreSlim(1, 1);
        private readonly object _transportLock = new object();

        /// <summary>
        /// Maps each channel name to its handlers. A key is added only after the server accepted
        /// the subscription, and NegotiateConnection resubscribes every key.
        /// </summary>
        private readonly Dictionary<string, List<EventHandler<MessageReceivedArgs>>>  _subscribedChannels = new Dictionary<string, List<EventHandler<MessageReceivedArgs>>>();

        /// <summary>
        /// Publishes waiting for the dispatch thread; the completion source is null when the caller
        /// does not wait.
        /// </summary>
        private readonly Queue<Tuple<FayeMessage, TaskCompletionSource<bool>>> _messageQueue = new Queue<Tuple<FayeMessage, TaskCompletionSource<bool>>>();
        /// <summary>
        /// Pending request/response exchanges keyed by message id, added by
        /// ExecuteSynchronousMessage and completed by HandleSynchronousReply.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<JToken>> _messageCallbacks = new Dictionary<string, TaskCompletionSource<JToken>>();
        /// <summary>
        /// Auto-reset, so a Set that arrives while the dispatch thread is busy is kept, and the
        /// next WaitOne returns at once instead of missing the new message.
        /// </summary>
        private readonly AutoResetEvent _queuePulse = new AutoResetEvent(false);

        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public FayeClient()
        {
            // AllTransports yields none, so a client built this way has no transport until
            // AddTransport is called.
            _availableTransports.AddRange(AllTransports());
            _reconnectTimer = new Timer(ReconnectCallback);
            QueueIsEmpty = true;
        }

        public FayeClient(ITransport transport) : this()
        {
            // The list is empty at this point, so this becomes the first transport Connect tries;
            // selecting it hooks its events right away.
            _availableTransports.Insert(0, transport);
            SelectTransport(transport);
        }

        internal static IEnumerable<ITransport> AllTransports()
        {
            return new List<ITransport>();
        }

        /// <summary>
        /// Runs on a timer thread, and as async void it has no caller to observe failures;
        /// NegotiateConnection swallows cancellation and timeouts itself.
        /// </summary>
        private async void ReconnectCallback(object state)
        {
            // The reconnect timer has expired -> handshake again!
            await NegotiateConnection();
        }

        /// <summary>
        /// Re-establishes a session over the current transport. It handshakes when there is no
        /// client id or the advice demands it, resubscribes every known channel, then sends connect
        /// if the handshake did not. Cancellation and timeouts end it quietly; it is called by the
        /// reconnect timer, a transport reconnect and a failed connect reply.
        /// </summary>
        public async Task NegotiateConnection()
        {
            _logger.Info("Negotiating connection");
            try
            {
                var connectSent = false;
                // Example: after Disconnect cleared ClientId, or when the advice is Handshake, a
                // new handshake runs; with Retry advice and a kept id, only the subscriptions and
                // connect are resent.
                if ((String.IsNullOrEmpty(ClientId)) || (_advice.Reconnect == Reconnect.Handshake))
                {
                    // Handshake gets _connectToken, so Disconnect cancels it; on success it sends
                    // connect itself and returns true.
                    connectSent = await Handshake(Transport, _connectToken.Token);
                }
                // Every channel in _subscribedChannels is subscribed again, because after a
                // reconnect the server may not know them; the channels are copied first, so a
                // subscribe meanwhile does not break the loop.
                List<KeyValuePair<string, List<EventHandler<MessageReceivedArgs>>>> channels;
                lock (_subscribedChannelsLock)
                    channels = _subscribedChannels.ToList();
                foreach (KeyValuePair<string, List<EventHandler<MessageReceivedArgs>>> channel in channels)
                {
                    // Uses the current ClientId, which the handshake above may have just replaced.
                    var subRequest = new SubscriptionRequestMessage(ClientId, channel.Key, NextMessageId().ToString(CultureInfo.InvariantCulture));
                    _logger.Debug("Resubscribing to channel '{0}'", channel.Key);
                    // A timeout here skips the remaining channels and the connect, through the
                    // catch below.
                    await ExecuteSynchronousMessage<SubscriptionResponseMessage>(subRequest);
                }
                // Connect is sent only once a client id exists and a successful handshake has not
                // sent it already; a failed handshake leaves ClientId empty and skips it.
                if (!connectSent && !String.IsNullOrEmpty(ClientId))
                {
                    SendConnect();
                    OnConnected();
                }
            }
            catch (OperationCanceledException) { }
            catch (TimeoutException) { }
        }

        /// <summary>
        /// Tries each available transport in order until one connects and handshakes; on success it
        /// hooks reconnect handling and returns. When all fail it schedules another attempt in 5 s
        /// if retry is enabled, otherwise reports disconnected, and then throws HandshakeException,
        /// or OperationCanceledException when cancelled.
        /// </summary>
        public async Task Connect()
        {
            // Only runs from Disconnected; a call while connecting or connected is logged and
            // ignored, not queued.
            if (State != ConnectionState.Disconnected)
            {
                _logger.Error("Cannot connect; already connected or connecting");
                return;
            }

            try
            {
                _connectingLock.Wait();
                // A fresh token, since Disconnect may have cancelled the previous one.
                _connectToken = new CancellationTokenSource();

                // A copy, so failed transports can be dropped from the working list without
                // removing them from _availableTransports.
                List<ITransport> transports = _availableTransports.ToList();
                ITransport transport;
                // A successful handshake sets ClientId, so the loop also stops if another path
                // obtained one.
                while (transports.Any() &&  String.IsNullOrEmpty(ClientId))
                {
                    transport = transports.First();

                    // Selecting before connecting hooks MessageReceived, which is how the
                    // handshake reply arrives.
                    SelectTransport(transport);

                    var useAnotherTransport = false;
                    try
                    {
                        await transport.Connect().WithCancellation(_connectToken.Token);

                        _connectToken.Token.ThrowIfCancellationRequested();
                        // An unsuccessful handshake drops the transport like any other failure
                        // below, so the next transport is tried.
                        if (!await Handshake(transport, _connectToken.Token))
                            throw new HandshakeException("handshake refused");
                        // Hooked only after success, so only later Connected events from this
                        // transport trigger renegotiation; SelectTransport unhooks it when
                        // switching.
                        transport.Connected += TransportReconnected;
                        // Passes the client's retry setting on to the transport.
                        transport.RetryEnabled = RetryEnabled;
                        _reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        return;
                    }
                    catch (OperationCanceledException oce)
                    {
                        _logger.Warn("Operation canceled", oce);
                        // Cancellation abandons every transport and turns retry off, so the code
                        // after the loop reports disconnected and throws
                        // OperationCanceledException.
                        transports.Clear();
                        RetryEnabled = false;
                        useAnotherTransport = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Could not use transport {0}", transport, ex);
                        // Only the failing transport is dropped; the next one in the list is
                        // tried.
                        transports.Remove(transport);
                        useAnotherTransport = true;
                    }

                    if (useAnotherTransport && transport != null)
                    {
                        // Closes the failed transport before trying the next one or leaving.
                        await transport.Disconnect();
                    }
                }

                // No more transports or no clientId.

                if (RetryEnabled && _availableTransports.Any())
                {
                    // Runs in the background; the exception below is still thrown to this caller.
                    ScheduleReconnect();
                }
                else
                {
                    OnDisconnected();
                }
                _connectToken.Token.ThrowIfCancellationRequested();
                throw new HandshakeException("no transports remaining");
            }
            finally
            {
                // Released on every exit path, including the successful return inside the loop.
                _connectingLock.Release();
            }
        }

        /// <summary>
        /// Waits 5 s and then calls Connect again; cancelling _connectToken stops both, and
        /// cancellations and BayeuxExceptions from that attempt end the task quietly.
        /// </summary>
        private void ScheduleReconnect()
        {
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5.0)).WithCancellation(_connectToken.Token);
                    
                    await Connect().WithCancellation(_connectToken.Token);
                }
                catch (OperationCanceledException) { }
                catch (BayeuxException) { }
            });
        }

        /// <summary>
        /// Stops the timer and renegotiates on the thread pool, so the transport's event thread
        /// returns at once instead of waiting on the handshake round trip.
        /// </summary>
        private void TransportReconnected(object sender, EventArgs e)
        {
            _reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);

            Task.Factory.StartNew(async () =>
            {
                await NegotiateConnection();
            });
        }

        /// <summary>
        /// Sends a handshake with the transport's connection types and waits up to the transport's
        /// handshake timeout. On success it stores the client id, raises HandshakeComplete, sends
        /// the first connect and reports connected; an unsuccessful reply returns false and leaves
        /// ClientId unchanged.
        /// </summary>
        private async Task<bool> Handshake(ITransport t, CancellationToken c)
        {
            // Reset sequence number
            Interlocked.Exchange(ref _messageCounter, 0);
            // After the reset above, this id is "1".
            var message = new HandshakeRequestMessage(t.SupportedConnectionTypes, NextMessageId().ToString(CultureInfo.InvariantCulture), HandshakeRequestMessage.BAYEUX_VERSION_1);

            // The timeout comes from the selected Transport; in Connect that is t itself, since t
            // was just selected.
            var handshakeResponseMessage = await ExecuteSynchronousMessage<HandshakeResponseMessage>(message, Transport.HandshakeTimeout, c);
            // Checked again because the reply may have arrived just as Disconnect cancelled.
            c.ThrowIfCancellationRequested();

            if (handshakeResponseMessage.Successful)
            {
                _logger.Info("Handshake successful, received clientId {0}", handshakeResponseMessage.ClientId);

                ClientId = handshakeResponseMessage.ClientId;

                if (HandshakeComplete != null)
                    HandshakeComplete(this, new HandshakeEventArgs(handshakeResponseMessage));

                // The handshake was successful, connect to the server
                SendConnect();
                OnConnected();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends to the end of the try order; the first transport ever added is also selected.
        /// </summary>
        public void AddTransport(ITransport transport)
        {
            lock (_transportLock)
            {
                _availableTransports.Add(transport);
            }

            if (Transport == null)
                SelectTransport(transport);
        }

        /// <summary>
        /// Moves the event subscriptions from the current transport to the given one under
        /// _transportLock. Passing null only unhooks, and Transport keeps its old value.
        /// </summary>
        private void SelectTransport(ITransport transport)
        {
            lock (_transportLock)
            {
                if (Transport != null)
                {
                    Transport.MessageReceived -= OnMessageReceived;
                    Transport.Disconnected -= TransportDisconnected;
                    Transport.Connecting -= TransportConnecting;
                    // Connected is unhooked too, although it is hooked only in Connect after a
                    // successful handshake.
                    Transport.Connected -= TransportReconnected;
                }

                if (transport != null)
                {
                    _logger.Debug("Selecting transport of type {0}", transport.GetType());

                    Transport = transport;
                    Transport.MessageReceived += OnMessageReceived;
                    Transport.Disconnected += TransportDisconnected;
                    Transport.Connecting += TransportConnecting;
                }
            }
        }

        /// <summary>
        /// The transport has started reconnecting, so the client's state follows and the reconnect
        /// timer is stopped.
        /// </summary>
        private void TransportConnecting(object sender, EventArgs args)
        {
            OnConnecting();
            _reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void TransportDisconnected(object sender, EventArgs args)
        {
            // With retry enabled the loss is not reported, which leaves TransportConnecting and
            // TransportReconnected to carry the client through the transport coming back.
            if (!RetryEnabled)
                OnDisconnected();

            _reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Tears the session down in an order that matters. The dispatch thread stops first, then
        /// retry and pending connects are cancelled so nothing reconnects, and subscriptions are
        /// forgotten so they are not resubscribed. Queued publishes are cancelled and the server is
        /// told when connected; last, every waiting request is cancelled and ClientId is cleared.
        /// </summary>
        public async Task Disconnect()
        {
            // Joins the thread; messages it had not drained yet stay in the queue and are
            // cancelled below.
            StopDispatchThread();

            _logger.Info("Disconnecting from bayeux server");

            // Sets both flags, so neither the client nor the transport retries after the socket
            // closes.
            RetryEnabled = Transport.RetryEnabled = false;

            _connectToken.Cancel();

            lock (_subscribedChannelsLock)
            {
                _subscribedChannels.Clear();
            }

            lock (_messageQueueLock)
            {
                // Callers of PublishAsync with wait=true see a cancelled task; fire-and-forget
                // entries have no completion source.
                foreach (var msg in _messageQueue)
                {
                    if (msg.Item2 != null)
                        msg.Item2.TrySetCanceled();
                }
                _messageQueue.Clear();
            }

            if (Transport.State == ConnectionState.Connected)
            {
                var closedTcs = new TaskCompletionSource<bool>();
                // closedTcs completes when the transport reports the socket closed.
                EventHandler closeHandler = ( sender, args) => closedTcs.TrySetResult(true);

                // Server freaks out if we just rip the connection out
                Transport.Disconnected += closeHandler;
                try
                {
                    var request = new DisconnectRequestMessage(ClientId, NextMessageId().ToString(CultureInfo.InvariantCulture));
                    // This overload uses CancellationToken.None, so the cancel above does not stop
                    // this request; it has its own 1 s limit.
                    var disconnectResponseMessage = await ExecuteSynchronousMessage<DisconnectResponseMessage>(request, TimeSpan.FromSeconds(1.0));

                    // After a successful reply the server may close the socket itself; the
                    // transport is closed here when it has not within 1 s, or when the reply is
                    // unsuccessful, waiting at most 1 s more.
                    if (disconnectResponseMessage.Successful)
                        await Task.WhenAny(closedTcs.Task, Task.Delay(TimeSpan.FromSeconds(1.0)));
                    if (!closedTcs.Task.IsCompleted)
                    {
                        await Transport.Disconnect().WithTimeout(TimeSpan.FromSeconds(1.0));
                    }
                }
                catch (BayeuxException) { }
                catch (OperationCanceledException) { }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    _logger.Error("Unexpected exception", ex);
                }
                finally
                {
                    Transport.Disconnected -= closeHandler;
                }
            }
            else if (Transport.State == ConnectionState.Connecting)
            {
                // A transport still connecting is just closed, since no session exists to end.
                await Transport.Disconnect();
            }

            // Any request still waiting, such as a subscribe in flight, ends with a cancelled
            // task.
            lock (_messageCallbacksLock)
            {
                foreach (var kvp in _messageCallbacks)
                    kvp.Value.TrySetCanceled();

                _messageCallbacks.Clear();
            }
            // The session is over, so the next Connect handshakes again.
            ClientId = null;
        }


        /// <summary>
        /// Handles /meta/connect replies and returns true for them so OnMessageReceived stops
        /// there; other channels return false. A successful reply immediately sends the next
        /// connect, which keeps the connect cycle going for as long as the server answers
        /// successfully.
        /// </summary>
        private Boolean HandleConnectResponse(JToken message)
        {
            if (message.Value<String>("channel") != "/meta/connect")
                return false;

            if (!message.Value<Boolean>("successful"))
            {
                _logger.Warn("Connect attempt unsuccesful");

                // Retry and Handshake advice renegotiate after the advised interval; the client is
                // still connected, so a new Connect would be refused, and NegotiateConnection
                // handshakes again when the advice asks for it.
                if (_advice.Reconnect == Reconnect.Retry || _advice.Reconnect == Reconnect.Handshake)
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            // IntervalTS reflects the last interval the server advised.
                            await Task.Delay(_advice.IntervalTS);
                            await NegotiateConnection();
                        }
                        catch (OperationCanceledException) { }
                        catch (BayeuxException) { }
                        catch (TimeoutException) { }
                    });
                }
            }
            else
            {
                SendConnect();
            }
            return true;
        }

        /// <summary>
        /// Builds a connect request with the transport's first supported connection type. It is
        /// sent directly, not through the queue and not registered as a request, so its reply falls
        /// through to HandleConnectResponse.
        /// </summary>
        private void SendConnect()
        {
            var connectMessage = new ConnectRequestMessage(ClientId, Transport.SupportedConnectionTypes.First(), NextMessageId().ToString(CultureInfo.InvariantCulture));
            // Locking on the Transport object makes this Send take turns with those in
            // ExecuteSynchronousMessage and on the dispatch thread.
            lock (Transport)
            {
                Transport.Send(connectMessage.Serialize());
            }
        }

        /// <summary>
        /// Completes once the dispatch thread has handed the message to the transport, not on any
        /// server acknowledgement.
        /// </summary>
        public Task PublishAsync(String channel, String jsonData)
        {
            return PublishAsync(channel, jsonData, true);
        }

        /// <summary>
        /// With wait=false the returned task is already complete, so the call returns as soon as
        /// the message is queued.
        /// </summary>
        public void Publish(String channel, String jsonData)
        {
            PublishAsync(channel, jsonData, false);
        }

        /// <summary>
        /// Publishes are batched through the queue instead of sent directly; the current ClientId
        /// is captured now, when the message is built.
        /// </summary>
        public async Task PublishAsync(String channel, String jsonData, bool wait=true)
        {
            _logger.Trace("Publishing to channel '{0}' message '{1}'", channel, jsonData);
            var dataMessage = new DataMessage(channel, ClientId, jsonData, NextMessageId().ToString(CultureInfo.InvariantCulture));

            TaskCompletionSource<bool> completionSource = null;
            if (wait)
                completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            var msg = new Tuple<FayeMessage, TaskCompletionSource<bool>>(dataMessage, completionSource);
            Enqueue(msg);
            if (wait)
                await msg.Item2.Task;
        }

        /// <summary>
        /// A channel already in the map gets the extra handler locally with no server round trip.
        /// Otherwise the server must accept the subscription first, and a refusal throws
        /// BayeuxException with the server's error and adds no handler.
        /// </summary>
        public async Task Subscribe(string channel, EventHandler<MessageReceivedArgs> messageReceivedAction)
        {
            if (!_subscribedChannels.ContainsKey(channel))
            {
                var subscriptionRequest = new SubscriptionRequestMessage(ClientId, channel, NextMessageId().ToString(CultureInfo.InvariantCulture));
                _logger.Debug("Subscribing to channel '{0}'", channel);

                var subscribeResponseMessage = await ExecuteSynchronousMessage<SubscriptionResponseMessage>(subscriptionRequest);
                if (!subscribeResponseMessage.Successful)
                    throw new BayeuxException(subscribeResponseMessage.Error);
            }
            else
            {
                _logger.Debug("Adding additional event for channel '{0}'", channel);
                AddSubscriptionHandler(channel, messageReceivedAction);
                return;
            }
            AddSubscriptionHandler(channel, messageReceivedAction);
            _logger.Info("Successfully subscribed to channel '{0}'", channel);
        }

        /// <summary>
        /// Creates the handler list on first use; the same delegate is stored at most once, so
        /// subscribing it twice still delivers each message to it once.
        /// </summary>
        private void AddSubscriptionHandler(string channel, EventHandler<MessageReceivedArgs> messageReceived)
        {
            List<EventHandler<MessageReceivedArgs>> funcs;
            lock (_subscribedChannelsLock)
            {
                funcs = _subscribedChannels.ContainsKey(channel) ? _subscribedChannels[channel] : new List<EventHandler<MessageReceivedArgs>>();
                if (!funcs.Contains(messageReceived))
                    funcs.Add(messageReceived);

                _subscribedChannels[channel] = funcs;
            }
        }

        /// <summary>
        /// Wildcards are refused before anything is sent. The channel and all its handlers are
        /// removed only after the server confirms; a refusal throws and keeps the local entry.
        /// </summary>
        public async Task Unsubscribe(String channel)
        {
            if (channel.Contains("*"))
            {
                var msg = string.Format("Cannot unsubscribe from channels by wildcard", channel);
                throw new BayeuxException(msg);
            }
            _logger.Debug("Unsubscribing from channel '{0}'", channel);

            var unsubscribeRequest = new UnsubscribeRequestMessage(ClientId, channel, NextMessageId().ToString(CultureInfo.InvariantCulture));
            var unsubscribeResponseMessage = await ExecuteSynchronousMessage<UnsubscribeResponseMessage>(unsubscribeRequest);
            if (!unsubscribeResponseMessage.Successful)
                throw new BayeuxException(unsubscribeResponseMessage.Error);

            // Remove subscription
            lock (_subscribedChannelsLock)
            {
                _subscribedChannels.Remove(channel);
            }
        }


        /// <summary>
        /// Merges server advice, and any field the reply omits keeps its previous value. Example:
        /// advice {reconnect:"none"} keeps interval and timeout and turns retry off on both client
        /// and transport; any other reconnect value turns it on.
        /// </summary>
        private void UpdateAdvice(JToken message)
        {
            var adviceObj = message.Value<JObject>("advice");
            if (adviceObj == null)
                return;

            var newAdvice = adviceObj.ToObject<Advice>();

            _advice.Interval = newAdvice.Interval ?? _advice.Interval;
            _advice.Timeout = newAdvice.Timeout ?? _advice.Timeout;
            _advice.Reconnect = newAdvice.Reconnect ?? _advice.Reconnect;

            RetryEnabled = Transport.RetryEnabled = _advice.Reconnect != Reconnect.None || _advice.Reconnect == null;
        }

        /// <summary>
        /// The default timeout is the server-advised one held in _advice.
        /// </summary>
        private async Task<T> ExecuteSynchronousMessage<T>(FayeMessage message) where T : FayeMessage
        {
            return await ExecuteSynchronousMessage<T>(message, _advice.TimeoutTS);
        }

        private async Task<T> ExecuteSynchronousMessage<T>(FayeMessage message, TimeSpan timeoutValue) where T : FayeMessage
        {
            return await ExecuteSynchronousMessage<T>(message, timeoutValue, CancellationToken.None);
        }

        /// <summary>
        /// Sends one request and waits for the reply with the same id, up to timeoutValue and, when
        /// a token is given, until it is cancelled; the reply is then converted to T.
        /// </summary>
        private async Task<T> ExecuteSynchronousMessage<T>(FayeMessage message, TimeSpan timeoutValue, CancellationToken ct) where T : FayeMessage
        {
            // The caller resumes on another thread, so code after the await never holds up the
            // transport's receiving thread.
           var completeTask = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_messageCallbacksLock)
            {
                // Registered before sending, so a reply that arrives at once still finds its
                // entry.
                _messageCallbacks[message.Id] = completeTask;
            }

            // A token that is already cancelled stops here, before anything is sent.
            ct.ThrowIfCancellationRequested();

            lock (Transport)
            {
                Transport.Send(message.Serialize());
            }

            var withTimeout = completeTask.Task.WithTimeout(timeoutValue);
            // CancellationToken.None skips the cancellation wrapper, as for the disconnect
            // request.
            if (ct != CancellationToken.None)
                withTimeout = withTimeout.WithCancellation(ct);

            JToken response;
            try
            {
                response = await withTimeout;
            }
            finally
            {
                lock (_messageCallbacksLock)
                {
                    // Removed on success, timeout and cancellation alike.
                    _messageCallbacks.Remove(message.Id);
                }
            }

            return response.ToObject<T>();
        }

        /// <summary>
        /// Completes a pending request whose id matches this reply. Only messages without a data
        /// field qualify, so a data message that carries a pending id is still delivered as data.
        /// Returning true tells OnMessageReceived the message is consumed; connect replies have no
        /// registered id and fall through.
        /// </summary>
        private bool HandleSynchronousReply(JToken message)
        {
            String id = message.Value<String>("id");
            var isData = message.Value<JToken>("data") == null;

            // The same lock as registration and removal in ExecuteSynchronousMessage and
            // Disconnect.
            lock (_messageCallbacksLock)
            {
                if (isData && _messageCallbacks.ContainsKey(id))
                {
                    _messageCallbacks[id].TrySetResult(message);
                    return true;
                }
            }

            return false;
        }

        protected int NextMessageId()
        {
            // The value returned by the increment itself, so concurrent callers each get their own
            // number.
            return Interlocked.Increment(ref _messageCounter);
        }

        /// <summary>
        /// Body of the dispatch thread: each pass takes everything queued, sends it in one
        /// transport call, completes the waiting publishers, raises QueueFlushed and sleeps until
        /// pulsed. After a wake-up it exits once _keepThreadAlive is false.
        /// </summary>
        public void DispatchThreadFunc()
        {
            List<Tuple<FayeMessage, TaskCompletionSource<bool>>> currentQueue = new List<Tuple<FayeMessage, TaskCompletionSource<bool>>>();
            do
            {
                currentQueue.Clear();
                lock (_messageQueueLock)
                {
                    Tuple<FayeMessage,TaskCompletionSource<bool>> msg;
                    // Drained under the lock but sent after releasing it, so Enqueue is not
                    // blocked during the send.
                    while (_messageQueue.Count > 0)
                    {
                        msg = _messageQueue.Dequeue();
                        if (msg != null)
                            currentQueue.Add(msg);
                    }
                }
                if (currentQueue.Count > 0)
                {
                    // A single message goes out as one JSON object, and several go out as one JSON
                    // array, each wrapped in JRaw so its serialized text is embedded as is.
                    // Example: three queued publishes become "[m1,m2,m3]" in one Send.
                    var serializedMessageArray = currentQueue.Count == 1
                        ? currentQueue.First().Item1.Serialize()
                        : JsonConvert.SerializeObject(currentQueue.Select(d => new JRaw(d.Item1.Serialize())).ToList());

                    lock (Transport)
                        Transport.Send(serializedMessageArray);
                    
                    // Completion here means handed to Send, not acknowledged by the server.
                    foreach (var msg in currentQueue)
                    {
                        if(msg.Item2!=null)
                            msg.Item2.TrySetResult(true);
                    }
                }

                QueueIsEmpty = true;
                OnQueueFlushed();
                // Woken by Enqueue, by StopDispatchThread and at the end of each
                // OnMessageReceived.
                _queuePulse.WaitOne();

            } while (_keepThreadAlive);
        }

        /// <summary>
        /// Queues a publish, wakes the dispatch thread and starts a new one when none is running.
        /// </summary>
        private void Enqueue(Tuple<FayeMessage, TaskCompletionSource<bool>> msg)
        {
            lock (_messageQueueLock)
            {
                QueueIsEmpty = false;
                _messageQueue.Enqueue(msg);
            }
            _queuePulse.Set();

            if (_dispatchThread == null || !_dispatchThread.IsAlive)
            {
                _dispatchThread = new Thread(DispatchThreadFunc);
                // Set before Start, so the new thread does not exit after its first pass.
                _keepThreadAlive = true;
                _dispatchThread.Start();
            }
        }

        /// <summary>
        /// Clears the flag, then pulses so a thread waiting in WaitOne wakes, sees the flag and
        /// exits; Join waits for that exit.
        /// </summary>
        private void StopDispatchThread()
        {
            _keepThreadAlive = false;
            _queuePulse.Set();
            if (_dispatchThread != null && _dispatchThread.IsAlive)
                _dispatchThread.Join();

            _dispatchThread = null;
        }

        /// <summary>
        /// Stops the dispatch thread, disposes every transport in the list and the selected one,
        /// then unhooks the selected transport's events.
        /// </summary>
        public void Dispose()
        {
            StopDispatchThread();

            _messageQueue.Clear();
            _availableTransports.ForEach(t => t.Dispose());
            _availableTransports.Clear();
            lock (_transportLock)
            {
                if (Transport != null)
                    Transport.Dispose();
            }
            SelectTransport(null);
        }


        /// <summary>
        /// Each incoming frame is a JSON array, and every element is routed in order. Advice is
        /// merged first, then the element may complete a pending request or be a connect reply.
        /// Otherwise, when it carries data, it goes to the channel's handlers and then to
        /// MessageReceived, all on the thread that raised this event.
        /// </summary>
        private void OnMessageReceived(object sender, MessageEventArgs e)
        {
            // Faye responses are valid JSON and always received in an array
            JArray responses = JsonConvert.DeserializeObject<JArray>(e.Data);

            foreach (JToken response in responses)
            {
                // A missing successful field counts as success; a failure is only logged, and the
                // message is still routed.
                Boolean valid = response.Value<Boolean?>("successful") ?? true;
                if (!valid)
                    _logger.Warn("Invalid message sent", response);

                UpdateAdvice(response);

                if (HandleSynchronousReply(response))
                    continue;

                if (HandleConnectResponse(response))
                    continue;

                if (response["data"] == null)
                    continue;

                DataMessage dataMessage = response.ToObject<DataMessage>();
                var channel = dataMessage.Channel;

                String message = dataMessage.Data == null ? "" : dataMessage.Data.ToString();
                _logger.Trace("Message data received for channel '{0}' is '{1}", channel, message);

                var mra = new MessageReceivedArgs(dataMessage.ClientId, dataMessage.Channel, dataMessage.Data);

                List<EventHandler<MessageReceivedArgs>> handlers;
                lock (_subscribedChannelsLock)
                {
                    // A copy, so a handler added meanwhile does not break the loop below.
                    if (_subscribedChannels.TryGetValue(channel, out handlers))
                        handlers = handlers.ToList();
                }
                if (handlers != null)
                    handlers.ForEach(handler => handler(this, mra));

                if (MessageReceived != null)
                    MessageReceived(this, new MessageReceivedArgs(dataMessage.ClientId, dataMessage.Channel, dataMessage.Data));
            }
            // Each received frame also wakes the dispatch thread for another pass.
            _queuePulse.Set();
        }
    }
}
