// Stand-in for the vendor's MylapsSDK (not served by any registry). What the X2 server sends is
// queued here, and ProcessMessageQueue raises the handlers on the caller's thread.
using System;
using System.Collections.Concurrent;
using MylapsSDK.Containers;
using MylapsSDK.Objects;

namespace MylapsSDK.MylapsSDKLibrary
{
    public class SDK : IDisposable
    {
        private readonly ConcurrentQueue<Action> _messages = new ConcurrentQueue<Action>();
        private Action<SDK> _notifyMsgQueueHandler;

        private SDK()
        {
            AvailableApplianceContainer = new ItemContainer<AvailableAppliance, SDK>();
        }

        public static SDK CreateSDK(string applicationName)
        {
            return new SDK();
        }

        public ItemContainer<AvailableAppliance, SDK> AvailableApplianceContainer { get; private set; }

        /// <summary>
        /// The handler is called from the connection's thread each time a message is queued.
        /// </summary>
        public void SetNotifyMsgQueueHandler(Action<SDK> handler)
        {
            _notifyMsgQueueHandler = handler;
        }

        public MTA CreateMTA()
        {
            return new MTA(this);
        }

        public void ProcessMessageQueue()
        {
            Action message;
            while (_messages.TryDequeue(out message))
                message();
        }

        internal void Post(Action message)
        {
            _messages.Enqueue(message);
            var handler = _notifyMsgQueueHandler;
            if (handler != null)
                handler(this);
        }

        public void Dispose()
        {
        }
    }
}
