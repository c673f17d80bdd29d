// Stand-in for the vendor's MylapsSDK (not served by any registry): the containers whose
// handlers are raised by SDK.ProcessMessageQueue.
using System;
using System.Collections.Generic;
using MylapsSDK.MylapsSDKLibrary;
using MylapsSDK.Objects;
using Newtonsoft.Json.Linq;

namespace MylapsSDK.Containers
{
    /// <summary>
    /// Hands a list of items at a time to its handlers.
    /// </summary>
    public class ListContainer<T, TSubject>
    {
        public event Action<MDP_NOTIFY_TYPE, List<T>, TSubject> NotifyHandlers;

        internal void Notify(MDP_NOTIFY_TYPE type, JArray items, TSubject subject)
        {
            var handler = NotifyHandlers;
            if (handler != null)
                handler(type, items.ToObject<List<T>>(), subject);
        }
    }

    /// <summary>
    /// Hands one item at a time to its handlers.
    /// </summary>
    public class ItemContainer<T, TSubject>
    {
        public event Action<MDP_NOTIFY_TYPE, T, TSubject> NotifyHandlers;

        internal void Notify(MDP_NOTIFY_TYPE type, JArray items, TSubject subject)
        {
            var handler = NotifyHandlers;
            if (handler == null)
                return;
            foreach (var item in items)
                handler(type, item.ToObject<T>(), subject);
        }
    }

    public class TrackSolutionContainer
    {
        public event Action<MDP_NOTIFY_TYPE, List<TrackSolution>, MTA> NotifyTrackSolutionHandlers;
        public event Action<MDP_NOTIFY_TYPE, List<SequenceSegment>, MTA> NotifySequenceSegmentHandlers;

        internal void NotifyTrackSolutions(MDP_NOTIFY_TYPE type, JArray items, MTA subject)
        {
            var handler = NotifyTrackSolutionHandlers;
            if (handler != null)
                handler(type, items.ToObject<List<TrackSolution>>(), subject);
        }

        internal void NotifySequenceSegments(MDP_NOTIFY_TYPE type, JArray items, MTA subject)
        {
            var handler = NotifySequenceSegmentHandlers;
            if (handler != null)
                handler(type, items.ToObject<List<SequenceSegment>>(), subject);
        }
    }
}
