/*
 * Carries Bayeux messages over a WebSocketSharp socket and turns its callbacks into awaitable
 * connect and disconnect tasks. Connect runs the blocking socket connect on a worker thread and
 * reads the outcome from one-shot OnOpen and OnError handlers. While retries are enabled, a failed
 * attempt or a later close goes through ScheduleReconnect, which waits RetryTimeout and calls
 * Connect again. The _retryScheduled flag keeps a single reconnect pending, and
 * _connectCancellation, cancelled by Disconnect and Dispose, stops a pending delay. Incoming
 * socket messages are passed on to the base class.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using WebSocketSharp;
using ConnectionState = SPAA05.Shared.DataSources.ConnectionState;

namespace SharpBayeux.Transports
{
    public class WebsocketTransport : BaseTransport
    {

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private WebSocket _socket;
        /// <summary>
        /// Set while a delayed reconnect is pending; cleared when its delay ends, just before it
        /// calls Connect, or when Connect starts after a cancellation.
        /// </summary>
        private bool _retryScheduled;

        public override IList<string> SupportedConnectionTypes => new[] {"websocket"};

        public WebSocket Socket
        {
            get { return _socket; }
            // Can be set only while no socket is held, so replacing a socket means disposing this
            // transport first.
            set
            {
                if(_socket != null)
                    throw new InvalidOperationException("Cannot change socket, dispose and recreate instead");

                _socket = value;
            }
        }

        /// <summary>
        /// Cancelled by Disconnect and Dispose to stop a pending reconnect delay; Connect replaces
        /// it once cancelled.
        /// </summary>
        private CancellationTokenSource _connectCancellation = new CancellationTokenSource();
        
                
        public WebsocketTransport(WebSocket webSocket)
        {
            // A null socket returns early, leaving Socket unset and no message handler attached.
            if (webSocket == null)
                return;

            Socket = webSocket;
            Socket.OnMessage += SocketMessageReceived;
        }

        public override async Task Connect()
        {
            Logger.Debug("Connecting to websocket");
            // After a Disconnect the transport starts afresh, so retries are possible again.
            if (_connectCancellation.IsCancellationRequested)
            {
                _connectCancellation = new CancellationTokenSource();
                _retryScheduled = false;
            }
            var tcs = new TaskCompletionSource<bool>();
            // TrySetResult lets the first of OnOpen, OnError or the fallback below decide the
            // result; later calls are ignored.
            EventHandler onOpen = (sender, args) => tcs.TrySetResult(true);
            Exception exception = null;
            EventHandler<ErrorEventArgs> onError = (sender, args) =>
            {
                // Kept for the log and the BayeuxException; when the event carries no exception, a
                // timed-out SocketException is used instead.
                exception = args.Exception ?? new SocketException((int) SocketError.TimedOut);
                tcs.TrySetResult(false);
            };

            try
            {
                Socket.OnOpen += onOpen;
                Socket.OnError += onError;
                // The socket connects on another thread (the library's own ConnectAsync needs
                // BeginInvoke, which .NET does not support); the outcome arrives through the OnOpen
                // or OnError handlers completing tcs, read once the socket has finished opening.
                var opening = Task.Run(() => Socket.Connect());
                OnConnecting();
                await opening;
                // A refused connection only closes the socket, without OnOpen or OnError.
                tcs.TrySetResult(false);

                if (!await tcs.Task)
                {
                    Logger.Error("Could not establish websocket connection", exception);

                    if (RetryEnabled)
                    {
                        // The reconnect is scheduled before throwing, so the caller still sees the
                        // failure while a retry is pending.
                        ScheduleReconnect();
                    }

                    throw new BayeuxException(exception, "External exception");    
                }

                Logger.Info("Transport connected");

                // Close handling is attached only after a successful open, so a failed connect
                // never triggers SocketClosed, and once, however often the socket reconnects.
                Socket.OnClose -= SocketClosed;
                Socket.OnClose += SocketClosed;
                OnConnected();
            }
            finally
            {
                // Removing the one-shot handlers on every path keeps later opens or errors away
                // from this attempt's tcs.
                Socket.OnOpen -= onOpen;
                Socket.OnError -= onError;
            }
        }

        
        public override async Task Disconnect()
        {
            // Retry is turned off first so the close below does not schedule a reconnect through
            // SocketClosed.
            RetryEnabled = false;
            _connectCancellation.Cancel();

            var tcs = new TaskCompletionSource<bool>();
            EventHandler<CloseEventArgs> onClose = (sender, args) => tcs.TrySetResult(true);
            try
            {
                Socket.OnClose += onClose;
                _ = Task.Run(() => Socket.Close(CloseStatusCode.Normal));
                // Close runs on a worker thread while this waits for OnClose, bounded to one
                // second by WithTimeout.
                await tcs.Task.WithTimeout(TimeSpan.FromSeconds(1));
            }
            catch (TimeoutException ex)
            {
                Logger.Error(ex, "Non-graceful disconnect");
            }
            catch (BayeuxException ex)
            {
                Logger.Error(ex, "Non-graceful disconnect");
            }
            catch (OperationCanceledException)
            {
                //ignore cancel errors
            }
            finally
            {
                Socket.OnClose -= onClose;
                // State becomes Disconnected whatever the outcome, including an unacknowledged
                // close.
                State = ConnectionState.Disconnected;
            }


        }

        private void SocketMessageReceived(object sender, MessageEventArgs e)
        {
            OnMessageReceived(e);
        }

        private void SocketClosed(object sender, EventArgs e)
        {
            if (RetryEnabled)
            {
                ScheduleReconnect();
            }
            else
            {
                Logger.Info("Connection lost, won't reconnect");
                OnDisconnected();
            }

        }

        private void ScheduleReconnect()
        {
            // A second close or failure while a reconnect is pending is dropped, so only one
            // delayed reconnect waits at a time.
            if (_retryScheduled)
            {
                Logger.Debug("Reconnect already scheduled");
                return;

            }

            _retryScheduled = true;            
            // With a RetryTimeout of 5 seconds this logs 5000ms; the wording depends on whether
            // State still reads Connected.
            Logger.Info(State == ConnectionState.Connected
                ? "Lost connection, attempt to re-establish in {0}ms"
                : "Connection not yet restored, re-attempting in {0}ms",
                RetryTimeout.TotalMilliseconds);

            OnConnecting();            
            Task.Run(async () => {
                try
                {
                    await Task.Delay(RetryTimeout).WithCancellation(_connectCancellation.Token);
                    // Clearing the flag before Connect lets that attempt's own failure schedule
                    // the next retry; the BayeuxException it then throws is swallowed below.
                    _retryScheduled = false;
                    await Connect();
                }
                catch (OperationCanceledException) { }
                catch (BayeuxException) { }
            });
        }

        public override bool SendInternal(string message)
        {
            Socket.Send(message);
            // Reports success once Socket.Send returns.
            return true;
        }

        public override void Dispose()
        {
            // The close below must not schedule a reconnect.
            RetryEnabled = false;
            _connectCancellation.Cancel();
            // Cancelling first keeps a pending reconnect from running against the closed socket;
            // clearing _socket lets Socket be assigned again.
            if (_socket != null)
            {
                _socket.Close(CloseStatusCode.Normal);
            }
            _socket = null;
        }

    }
}
