// Stand-in for the vendor's MylapsSDK (not served by any registry): the live event data of a
// connection (passings, loop triggers and decoder statuses).
using System;
using MylapsSDK.Containers;
using MylapsSDK.Objects;
using Newtonsoft.Json.Linq;

namespace MylapsSDK.MylapsSDKLibrary
{
    public class EventData : IDisposable
    {
        private readonly MTA _mta;

        internal EventData(MTA mta)
        {
            _mta = mta;
            PassingContainer = new ListContainer<Passing, EventData>();
            LoopTriggerContainer = new ItemContainer<LoopTrigger, EventData>();
            DecoderStatusContainer = new ItemContainer<DecoderStatus, EventData>();
        }

        public ListContainer<Passing, EventData> PassingContainer { get; private set; }
        public ItemContainer<LoopTrigger, EventData> LoopTriggerContainer { get; private set; }
        public ItemContainer<DecoderStatus, EventData> DecoderStatusContainer { get; private set; }

        /// <summary>
        /// The stand-in server sends every kind of event data, so a subscription changes nothing.
        /// </summary>
        public void SubscribeToEventData(MTAEVENTDATA data)
        {
        }

        internal void Dispatch(string container, MDP_NOTIFY_TYPE type, JArray items)
        {
            switch (container)
            {
                case "Passing":
                    PassingContainer.Notify(type, items, this);
                    break;
                case "LoopTrigger":
                    LoopTriggerContainer.Notify(type, items, this);
                    break;
                case "DecoderStatus":
                    DecoderStatusContainer.Notify(type, items, this);
                    break;
            }
        }

        public void Dispose()
        {
            _mta.Remove(this);
        }
    }
}
