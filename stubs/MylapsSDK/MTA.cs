// Stand-in for the vendor's MylapsSDK (not served by any registry): the connection to an X2
// server. It reads JSON lines over TCP from Hostname ("host:port"); the README describes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using MylapsSDK.Containers;
using MylapsSDK.Objects;
using Newtonsoft.Json.Linq;

namespace MylapsSDK.MylapsSDKLibrary
{
    public class MTA : IDisposable
    {
        private readonly SDK _sdk;
        private readonly List<EventData> _eventData = new List<EventData>();
        private TcpClient _client;
        private bool _disposed;

        internal MTA(SDK sdk)
        {
            _sdk = sdk;
            LoopContainer = new ListContainer<Loop, MTA>();
            SegmentContainer = new ListContainer<Segment, MTA>();
            CompetitorContainer = new ListContainer<Competitor, MTA>();
            SystemSetupContainer = new ListContainer<SystemSetup, MTA>();
            TransponderContainer = new ListContainer<Transponder, MTA>();
            DecoderContainer = new ListContainer<Decoder, MTA>();
            TrackSolutionContainer = new TrackSolutionContainer();
        }

        public event Action<CONNECTIONSTATE, MTA> NotifyConnectionStateHandlers;

        public ListContainer<Loop, MTA> LoopContainer { get; private set; }
        public ListContainer<Segment, MTA> SegmentContainer { get; private set; }
        public ListContainer<Competitor, MTA> CompetitorContainer { get; private set; }
        public ListContainer<SystemSetup, MTA> SystemSetupContainer { get; private set; }
        public ListContainer<Transponder, MTA> TransponderContainer { get; private set; }
        public ListContainer<Decoder, MTA> DecoderContainer { get; private set; }
        public TrackSolutionContainer TrackSolutionContainer { get; private set; }

        /// <summary>
        /// The stand-in server sends every kind of object data, so a subscription changes nothing.
        /// </summary>
        public void SubscribeToObjectData(MTAOBJECTDATA data)
        {
        }

        /// <summary>
        /// Connects on a thread of its own and returns at once; the states and the data arrive
        /// through the message queue.
        /// </summary>
        public void Connect(string hostname, string username, string password)
        {
            new Thread(() => Run(hostname)) { IsBackground = true, Name = "X2 connection" }.Start();
        }

        /// <summary>
        /// Live event data; the stand-in server sends its events from the start of the session,
        /// whatever the time given.
        /// </summary>
        public EventData CreateEventDataLiveWithResend(DateTime from)
        {
            var eventData = new EventData(this);
            lock (_eventData)
                _eventData.Add(eventData);
            return eventData;
        }

        internal void Remove(EventData eventData)
        {
            lock (_eventData)
                _eventData.Remove(eventData);
        }

        private void Run(string hostname)
        {
            PostState(CONNECTIONSTATE.Connecting);
            try
            {
                var colon = hostname.LastIndexOf(':');
                _client = new TcpClient(hostname.Substring(0, colon), int.Parse(hostname.Substring(colon + 1)));
            }
            catch (Exception)
            {
                PostState(CONNECTIONSTATE.ConnectFailed);
                return;
            }
            PostState(CONNECTIONSTATE.Connected);
            try
            {
                var reader = new StreamReader(_client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    var message = JObject.Parse(line);
                    if (message["state"] != null)
                        PostState(message["state"].ToObject<CONNECTIONSTATE>());
                    else
                        _sdk.Post(() => Dispatch(message));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (!_disposed)
                PostState(CONNECTIONSTATE.Disconnected);
        }

        private void PostState(CONNECTIONSTATE state)
        {
            _sdk.Post(() =>
            {
                var handler = NotifyConnectionStateHandlers;
                if (handler != null)
                    handler(state, this);
            });
        }

        private void Dispatch(JObject message)
        {
            var type = message["notify"].ToObject<MDP_NOTIFY_TYPE>();
            var items = (JArray)message["items"];
            switch ((string)message["container"])
            {
                case "Loop":
                    LoopContainer.Notify(type, items, this);
                    break;
                case "Segment":
                    SegmentContainer.Notify(type, items, this);
                    break;
                case "Competitor":
                    CompetitorContainer.Notify(type, items, this);
                    break;
                case "SystemSetup":
                    SystemSetupContainer.Notify(type, items, this);
                    break;
                case "Transponder":
                    TransponderContainer.Notify(type, items, this);
                    break;
                case "Decoder":
                    DecoderContainer.Notify(type, items, this);
                    break;
                case "TrackSolution":
                    TrackSolutionContainer.NotifyTrackSolutions(type, items, this);
                    break;
                case "SequenceSegment":
                    TrackSolutionContainer.NotifySequenceSegments(type, items, this);
                    break;
                default:
                    lock (_eventData)
                        _eventData.ForEach(x => x.Dispatch((string)message["container"], type, items));
                    break;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            if (_client != null)
                _client.Close();
        }
    }
}
