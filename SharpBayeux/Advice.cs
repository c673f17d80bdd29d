/*
 * Holds Bayeux advice: a reconnect mode plus interval and timeout, stored as nullable millisecond
 * counts for JSON and offered as TimeSpan views that are left out of serialization.
 */
using System;
using Newtonsoft.Json;

namespace SharpBayeux
{
    public class Advice
    {
        public Advice()
        {
        }

        public Advice(Reconnect reconnect, TimeSpan interval, TimeSpan timeout)
        {
            Reconnect = reconnect;
            IntervalTS = interval;
            TimeoutTS = timeout;
        }

        public Reconnect? Reconnect { get; set; }
        public long? Interval { get; set; }
        public long? Timeout { get; set; }

        [JsonIgnore]
        public TimeSpan IntervalTS
        {
            // A missing Interval reads as zero, so absent and an explicit 0 ms look the same here.
            get { return TimeSpan.FromMilliseconds(Interval ?? 0); }
            // The cast truncates, so 1.9 ms is stored as 1.
            set { Interval = (long) value.TotalMilliseconds; }
        }

        [JsonIgnore]
        public TimeSpan TimeoutTS
        {
            get { return TimeSpan.FromMilliseconds(Timeout ?? 0); }
            set { Timeout = (long) value.TotalMilliseconds; }
        }
    }
}
