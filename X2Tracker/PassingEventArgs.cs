/*
 * Event data for one passing at a timing loop: the loop ID, the transponder ID and a competitor
 * record, each set by the constructor.
 */
using System;
using MylapsSDK.Objects;

namespace X2Tracker
{
    public class PassingEventArgs : EventArgs
    {
        public uint LoopID { get; set; }
        public uint TransponderID { get; set; }
        public Competitor Competitor { get; set; }

        public PassingEventArgs(uint loopId, uint transponderId, Competitor competitor)
        {
            this.LoopID = loopId;
            this.TransponderID = transponderId;
            this.Competitor = competitor;
        }
    }
}
