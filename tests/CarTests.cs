/*
 * Tests Car's timing of loop pairs, its refusal to time repeats and long gaps, its competitor
 * parsing and its activity stamp. Pass backdates LastTime by secondsAgo and then sets LastLoop, so
 * a test can build a run of passings without waiting.
 */
using System;
using MylapsSDK.Objects;
using XT.Shared;
using Xunit;

namespace Tests
{
    public class CarTests
    {
        private static void Pass(Car car, int loop, double secondsAgo)
        {
            car.LastTime = DateTime.Now.AddSeconds(-secondsAgo);
            car.LastLoop = loop;
        }

        [Fact]
        public void TimeFactorComparesTheSecondTimingOfALoopPair()
        {
            var car = new Car { LastLoop = 1 };
            Pass(car, 2, 10);
            Pass(car, 1, 5);
            // After the first timing of the 1-to-2 pair there is nothing earlier to compare with,
            // so the factor is 1.
            Assert.Equal(1f, car.TimeFactor);

            Pass(car, 2, 11);

            // The later 1-to-2 timing is expected to give a factor of 1.1 and a segment time of 11
            // s.
            Assert.Equal(1.1f, car.TimeFactor, 2);
            Assert.Equal(11, car.SegmentTime(1, 2, 500).TotalSeconds, 1);
        }

        [Fact]
        public void RepeatsWithinASecondAndLongGapsAreNotTimed()
        {
            var car = new Car { LastLoop = 1 };
            var first = car.LastTime;
            // Setting the same loop again at once leaves LastTime as it was, so the repeat is not
            // taken as a new passing.
            car.LastLoop = 1;
            Assert.Equal(first, car.LastTime);

            Pass(car, 2, 360);

            Assert.Equal(2, car.LastLoop);
            // A gap of 360 s is not taken as a timing, so SegmentTime is expected to give 20 s
            // here.
            Assert.Equal(TimeSpan.FromSeconds(20), car.SegmentTime(1, 2, 360));
        }

        [Fact]
        public void CompetitorNumberAndActivity()
        {
            var car = new Car();
            car.Parse(new Competitor { FirstName = "Anna", LastName = "Berg", Number = "07" });
            Assert.Equal("Anna", car.FirstName);
            Assert.Equal("Berg", car.LastName);
            // The number "07" parses to 7, and a number with letters, such as "NK001", gives 0.
            Assert.Equal(7, car.ActualNumber);
            car.Number = "NK001";
            Assert.Equal(0, car.ActualNumber);

            car.IsActive = true;
            var changed = car.ActivityChanged;
            Assert.NotEqual(default(DateTime), changed);
            // Setting IsActive to the value it already has does not restamp ActivityChanged.
            car.IsActive = true;
            Assert.Equal(changed, car.ActivityChanged);
        }
    }
}
