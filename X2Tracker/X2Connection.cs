/*
 * Connects to an X2 timing server through the MYLAPS SDK on a dedicated background thread and
 * mirrors its object data (decoders, loops, competitors, transponders and so on) into public
 * lists. Start launches X2Loop, which builds the SDK, MTA and live event-data objects, subscribes
 * to their containers and then sleeps on an AutoResetEvent. MsgQueueHandler signals that event,
 * and the loop wakes to run queued actions and call ProcessMessageQueue. The Notify handlers
 * update the lists, raise PropertyChanged and Passing, and turn SDK connection states into the
 * base class's connection callbacks. Stop clears the run flag, wakes the loop and waits for it to
 * end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using MylapsSDK.Containers;
using MylapsSDK.MylapsSDKLibrary;
using MylapsSDK.Objects;
using SPAA05.Shared;
using SPAA05.Shared.DataSources;
using Newtonsoft.Json;

namespace X2Tracker
{
    [DoNotObfuscateType]
    public class X2Connection :
        BaseConnectable,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the running loop thread. Start and Stop replace it, and Stop sets it to null once
        /// the loop has ended or been aborted.
        /// </summary>
        private Thread _x2LoopThread;
        /// <summary>
        /// Run flag for X2Loop. Stop and the Disconnected connection state clear it, and the loop
        /// tests it after every wake-up.
        /// </summary>
        private bool _keepThreadsAlive;

        [DoNotObfuscate]
        public string Hostname { get; set; }

        [DoNotObfuscate]
        public string Username { get; set; }

        [DoNotObfuscate]
        public string Password { get; set; }

        #region Locking Mechanisms

        /// <summary>
        /// Starts signalled, so the loop's first WaitOne returns at once and the SDK queue is
        /// processed right after subscribing. Several Set calls made before a wait merge into a
        /// single wake-up, which is why the loop drains everything each time it wakes.
        /// </summary>
        private readonly AutoResetEvent _are = new AutoResetEvent(initialState: true);

        /// <summary>
        /// Actions that need the SDK or the event-data object, run one at a time on the loop thread
        /// with the queue processed after each. Stop empties the queue.
        /// </summary>
        private readonly ConcurrentQueue<Action<SDK, EventData>> _invokeQueue = new ConcurrentQueue<Action<SDK, EventData>>();
        

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the lists up front, so FindIndex in the change handlers and the competitor
        /// lookup in NotifyPassing have something to search before the first full list arrives.
        /// </summary>
        public X2Connection()
        {
            Loops = new List<Loop>();
            Transponders = new List<Transponder>();
            Segments = new List<Segment>();
            SystemSetups = new List<SystemSetup>();
            TrackSolutions = new List<TrackSolution>();
            Competitors = new List<Competitor>();
            SequenceSegments = new List<SequenceSegment>();
            DecoderStatuses = new List<DecoderStatus>();
            LoopTriggers = new List<LoopTrigger>();
            Decoders = new List<Decoder>();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the lists exist before the credentials are
        /// stored.
        /// </summary>
        public X2Connection(string hostname, string username, string password)
            : this()
        {
            Hostname = hostname;
            Username = username;
            Password = password;
        }

        #endregion

        #region Control functions

        /// <summary>
        /// Only one loop thread runs at a time: a live one is stopped before a new one starts. The
        /// method always returns true. It reports Connecting straight away, and later states come
        /// through NotifyConnectionState.
        /// </summary>
        public bool Start()
        {
            if (_x2LoopThread != null &&
                _x2LoopThread.IsAlive)
            {
                Stop();
            }

            _keepThreadsAlive = true;

            _x2LoopThread = new Thread(X2Loop)
            {
                Name = "X2 SDK loop"
            };

            _x2LoopThread.Start();

            OnConnecting();

            return true;
        }

        public void Stop()
        {
            _keepThreadsAlive = false;

            // Wakes a loop blocked in WaitOne so it can see the cleared flag and break out.
            _are.Set();

            // Waits 100 ms for the loop to exit before aborting; where Abort is not supported, it
            // waits for the loop to end, so no old loop runs beside a new one.
            if (_x2LoopThread != null &&
                _x2LoopThread.Join(100) == false)
            {
                try
                {
                    // ReSharper disable once CSharpWarnings::CS0618
                    _x2LoopThread.Abort();
                }
                catch
                {
                    _x2LoopThread.Join();
                }
            }

            // OnDisconnected is raised here even when the server never connected.
            _x2LoopThread = null;
            OnDisconnected();

            // Drops actions that were queued but never run, so they cannot run on the loop the
            // next Start creates.
            while (_invokeQueue.Count > 0)
            {
                _invokeQueue.TryDequeue(out _);
            }
        }

        #endregion
        #region Main X2 Thread

        /// <summary>
        /// When the loop exits, the nested using blocks dispose the event data, then the MTA, then
        /// the SDK.
        /// </summary>
        private void X2Loop()
        {
            try
            {
                using (var sdk = SDK.CreateSDK("X2Tracker"))
                {
                    // MsgQueueHandler only signals _are, so processing of the SDK's queue happens
                    // on this thread and not on the thread that reports new messages.
                    sdk.SetNotifyMsgQueueHandler(MsgQueueHandler);
                    sdk.AvailableApplianceContainer.NotifyHandlers += NotifyHandlers;

                    using (var mta = sdk.CreateMTA())
                    {
                        mta.NotifyConnectionStateHandlers += NotifyConnectionState;

                        // Object-data subscriptions and their handlers are set up before Connect.
                        mta.SubscribeToObjectData(MTAOBJECTDATA.DECODERS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.LOOPS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.COMPETITORS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.SEGMENTS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.SECTORS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.SEQUENCESEGMENTS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.STATUSDESCRIPTIONS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.TRACKLOOPS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.TRACKSOLUTIONS);
                        mta.SubscribeToObjectData(MTAOBJECTDATA.TRANSPONDERS);

                        mta.LoopContainer.NotifyHandlers += NotifyHandlers;
                        mta.SegmentContainer.NotifyHandlers += NotifyHandlers;                        
                        mta.CompetitorContainer.NotifyHandlers += NotifyHandlers;
                        mta.TrackSolutionContainer.NotifyTrackSolutionHandlers += NotifyTrackSolutionHandlers;
                        mta.SystemSetupContainer.NotifyHandlers += NotifyHandlers;
                        mta.TransponderContainer.NotifyHandlers += NotifyHandlers;
                        mta.TrackSolutionContainer.NotifySequenceSegmentHandlers += NotifySequenceSegmentHandlers;
                        mta.DecoderContainer.NotifyHandlers += NotifyHandlers;

                        mta.Connect(Hostname, Username, Password);

                        // Resend replays event data from the moment of this start, so passings
                        // from before it are not raised again as new ones.
                        using (var ed = mta.CreateEventDataLiveWithResend(DateTime.UtcNow))
                        {
                            ed.SubscribeToEventData(MTAEVENTDATA.DECODER_STATUS);
                            ed.SubscribeToEventData(MTAEVENTDATA.LOOPTRIGGER);
                            ed.SubscribeToEventData(MTAEVENTDATA.PASSINGS);
                            ed.SubscribeToEventData(MTAEVENTDATA.STATUSDESCRIPTIONS);
                            ed.LoopTriggerContainer.NotifyHandlers += NotifyLoopTrigger;
                            ed.PassingContainer.NotifyHandlers += NotifyPassing;
                            ed.DecoderStatusContainer.NotifyHandlers += NotifyDecoderStatus;

                            // A Disconnected state, or Stop, ends the loop at its next check. The
                            // flag is tested both here and after WaitOne.
                            while (_keepThreadsAlive)
                            {
                                _are.WaitOne();

                                if (_keepThreadsAlive == false)
                                {
                                    break;
                                }

                                while (_invokeQueue.TryDequeue(out var myInvokable))
                                {
                                    // Each action gets the SDK and event-data objects that exist
                                    // only inside this loop, and the queue is processed after
                                    // every action.
                                    myInvokable.Invoke(sdk, ed);
                                    sdk.ProcessMessageQueue();
                                }

                                // Also runs when the queue was empty, which is the usual wake-up
                                // caused by MsgQueueHandler.
                                sdk.ProcessMessageQueue();
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException )
            {                
            }
        }

        /// <summary>
        /// Grows with every added loop trigger. Only NOTIFY_ADD entries are kept.
        /// </summary>
        public List<LoopTrigger> LoopTriggers { get; set; }

        private void NotifyLoopTrigger(MDP_NOTIFY_TYPE mdpNotifyType, LoopTrigger lt, EventData ed)
        {
            if (mdpNotifyType == MDP_NOTIFY_TYPE.NOTIFY_ADD)
            {
                LoopTriggers.Add(lt);
            }
        }

        /// <summary>
        /// Grows with every added decoder status. Other notification types are ignored.
        /// </summary>
        public List<DecoderStatus> DecoderStatuses { get; set; }

        private void NotifyDecoderStatus(MDP_NOTIFY_TYPE mdpNotifyType, DecoderStatus ds, EventData ed)
        {
            if (mdpNotifyType == MDP_NOTIFY_TYPE.NOTIFY_ADD)
            {
                DecoderStatuses.Add(ds);
            }
        }

        /// <summary>
        /// NOTIFY_LIST replaces the whole list with the SDK's list. NOTIFY_CHANGE swaps entries in
        /// place by ID, and other types are ignored. Example: Decoders holds IDs 1 and 2 and a
        /// change brings 2 and 5; index 1 is replaced and 5 is dropped, because unknown IDs are not
        /// appended.
        /// </summary>
        private void NotifyHandlers(MDP_NOTIFY_TYPE mdpNotifyType, List<Decoder> decoders, MTA mta)
        {
            switch (mdpNotifyType)
            {
                case MDP_NOTIFY_TYPE.NOTIFY_LIST:
                    // No PropertyChanged is raised for a full list here; only the change branch
                    // raises it.
                    Decoders = decoders;
                    break;
                case MDP_NOTIFY_TYPE.NOTIFY_CHANGE:
                    foreach (var decoder in decoders)
                    {
                        var index = Decoders.FindIndex(x => x.ID == decoder.ID);
                        if (index >= 0)
                        {
                            Decoders[index] = decoder;
                        }
                    }
                    OnPropertyChanged("Decoders");
                    break;
            }
        }

        /// <summary>
        /// Registered for the available-appliance container but takes no action.
        /// </summary>
        private void NotifyHandlers(MDP_NOTIFY_TYPE mdpNotifyType, AvailableAppliance availableAppliance, SDK sdk)
        {
            
        }

        /// <summary>
        /// Same replace-or-patch-by-ID rule as the decoder handler, but a PropertyChanged is raised
        /// for both the full list and changes.
        /// </summary>
        private void NotifySequenceSegmentHandlers(MDP_NOTIFY_TYPE nType, List<SequenceSegment> sequenceSegmentList, MTA subject)
        {
            switch (nType)
            {
                case MDP_NOTIFY_TYPE.NOTIFY_LIST:
                    SequenceSegments = sequenceSegmentList;
                    // The property name is passed explicitly because CallerMemberName would supply
                    // this handler's name instead.
                    OnPropertyChanged("SequenceSegments");
                    break;
                case MDP_NOTIFY_TYPE.NOTIFY_CHANGE:
                    foreach (var sequenceSegment in sequenceSegmentList)
                    {
                        var index = SequenceSegments.FindIndex(x => x.ID == sequenceSegment.ID);
                        if (index >= 0)
                        {
                            SequenceSegments[index] = sequenceSegment;
                        }
                    }
                    OnPropertyChanged("SequenceSegments");
                    break;
            }
        }

        /// <summary>
        /// Full list replaces the list and changes patch existing IDs; PropertyChanged is raised
        /// only for changes.
        /// </summary>
        private void NotifyHandlers(MDP_NOTIFY_TYPE mdpNotifyType, List<Transponder> transponders, MTA mta)
        {
            switch (mdpNotifyType)
            {
                case MDP_NOTIFY_TYPE.NOTIFY_LIST:
                    Transponders = transponders;
                    break;
                case MDP_NOTIFY_TYPE.NOTIFY_CHANGE:
                    foreach (var transponder in transponders)
                    {
                        var index = Transponders.FindIndex(x => x.ID == transponder.ID);
                        if (index >= 0)
                        {
                            Transponders[index] = transponder;
                        }
                    }
                    OnPropertyChanged("Transponders");
                    break;
            }
        }

        /// <summary>
        /// Only full lists are taken; changes and other notification types leave SystemSetups as it
        /// is.
        /// </summary>
        private void NotifyHandlers(MDP_NOTIFY_TYPE mdpNotifyType, List<SystemSetup> systemSetups, MTA mta)
        {
            if (mdpNotifyType != MDP_NOTIFY_TYPE.NOTIFY_LIST)
            {
                return;
            }

            SystemSetups = systemSetups;
        }

        /// <summary>
        /// Only full track-solution lists are kept. No PropertyChanged is raised.
        /// </summary>
        private void NotifyTrackSolutionHandlers(MDP_NOTIFY_TYPE nType, List<TrackSolution> trackSolutionList, MTA subject)
        {
            if (nType != MDP_NOTIFY_TYPE.NOTIFY_LIST)
            {
                return;
            }

            TrackSolutions = trackSolutionList;
        }

        public List<TrackSolution> TrackSolutions { get; set; }
        public List<SystemSetup> SystemSetups { get; set; }
        public List<Loop> Loops { get; set; }
        public List<Segment> Segments { get; set; }
        public List<Transponder> Transponders { get; set; }
        public List<Competitor> Competitors { get; set; }
        public List<Sector> Sectors { get; set; }
        public List<SequenceSegment> SequenceSegments { get; set; }
        public List<Decoder> Decoders { get; set; }

        public bool SyncLoops { get; set; }

        /// <summary>
        /// Competitors feed the transponder lookup in NotifyPassing, so a competitor whose ID is
        /// absent from the last full list stays unmatched until the next NOTIFY_LIST.
        /// </summary>
        private void NotifyHandlers(MDP_NOTIFY_TYPE mdpNotifyType, List<Competitor> competitors, MTA mta)
        {
            switch (mdpNotifyType)
            {
                case MDP_NOTIFY_TYPE.NOTIFY_LIST:
                    Competitors = competitors;
                    break;
                case MDP_NOTIFY_TYPE.NOTIFY_CHANGE:
                    foreach (var competitor in competitors)
                    {
                        var index = Competitors.FindIndex(x => x.ID == competitor.ID);
                        if (index >= 0)
                        {
                            Competitors[index] = competitor;
                        }
                    }
                    OnPropertyChanged("Competitors");
                    break;
            }
        }

        /// <summary>
        /// Only full loop lists replace Loops; other notification types are ignored.
        /// </summary>
        private void NotifyHandlers(MDP_NOTIFY_TYPE mdpNotifyType, List<Loop> loops, MTA mta)
        {
            if (mdpNotifyType != MDP_NOTIFY_TYPE.NOTIFY_LIST)
            {
                return;
            }

            Loops = loops;
        }

        /// <summary>
        /// Only full segment lists are taken, and each one raises PropertyChanged.
        /// </summary>
        private void NotifyHandlers(MDP_NOTIFY_TYPE mdpNotifyType, List<Segment> segments, MTA mta)
        {
            if (mdpNotifyType == MDP_NOTIFY_TYPE.NOTIFY_LIST)
            {
                Segments = segments;
                OnPropertyChanged("Segments");
            }
        }

        /// <summary>
        /// Called by the SDK when messages are waiting; it only wakes X2Loop, which does the
        /// processing.
        /// </summary>
        private void MsgQueueHandler(SDK obj)
        {
            _are.Set();
        }

        



        #region Passing Events

        public event EventHandler<PassingEventArgs> Passing;

        /// <summary>
        /// Only NOTIFY_ADD batches are raised. Each passing in the batch gets its own Passing
        /// event, in list order.
        /// </summary>
        private void NotifyPassing(MDP_NOTIFY_TYPE mdpNotifyType, List<Passing> passings, EventData eventData)
        {
            if (mdpNotifyType != MDP_NOTIFY_TYPE.NOTIFY_ADD)
            {
                return;
            }
            

            foreach(Passing p in passings)
            {
                // Matches on the competitor's main transponder only. If no competitor matches, the
                // event carries a null competitor.
                var comp = Competitors.FirstOrDefault( x => x.MainTransponder == p.TransponderID );
                if(Passing != null)
                Passing(this,new PassingEventArgs(p.LoopID, p.TransponderID, comp));
            }

        }

        #endregion

        #endregion


        #region Connection State Methods
     
        /// <summary>
        /// Maps each SDK connection state to one base-class callback. Unlisted states are ignored.
        /// </summary>
        private void NotifyConnectionState(CONNECTIONSTATE connectionState, MTA subject)
        {
            switch (connectionState)
            {
                case CONNECTIONSTATE.NoConnection:
                    OnDisconnected();
                    break;
                case CONNECTIONSTATE.Connecting:
                    OnConnecting();
                    break;
                case CONNECTIONSTATE.Connected:
                    OnConnected();
                    break;
                case CONNECTIONSTATE.Disconnected:
                    // Clearing the flag makes X2Loop end, and dispose the SDK objects, at its next
                    // check.
                    _keepThreadsAlive = false;
                    OnDisconnected();
                    break;
                case CONNECTIONSTATE.Unreachable:
                    OnDisconnected();
                    break;
                // Reports Connecting and then raises AutoReconnect, so subscribers see the state
                // change before the event.
                case CONNECTIONSTATE.AutoReconnect:
                    OnConnecting();
                    if (AutoReconnect != null)
                        AutoReconnect(this,EventArgs.Empty);
                    break;
                case CONNECTIONSTATE.ConnectFailed:
                    OnDisconnected();
                    break;
                default:
                    break;
            }
        }
        #endregion


        #region Notification Methods
        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copied into a local first so a handler removed between the null check and the call
            // cannot cause a null invoke.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #endregion

        #region Parse Method
        /// <summary>
        /// Members are bound at run time, so any object exposing Hostname, Username and Password
        /// works. A missing member throws a binder exception, and nothing is reconnected here.
        /// </summary>
        public void Parse(dynamic x2Connection)
        {
            Hostname = x2Connection.Hostname;
            Username = x2Connection.Username;
            Password = x2Connection.Password;
        }
        #endregion

        /// <summary>
        /// Raised from NotifyConnectionState when the SDK reports it is reconnecting by itself.
        /// </summary>
        public event EventHandler AutoReconnect;
    }
}
