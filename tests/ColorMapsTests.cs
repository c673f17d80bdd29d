/*
 * Checks that ColorMaps hands out 38 distinct generic colours before any repeats, and that dark
 * colours stay at or below half brightness and are drawn from DarkColors().
 */
using System.Linq;
using XT.Graphics;
using Xunit;

namespace Tests
{
    public class ColorMapsTests
    {
        [Fact]
        public void ColoursDoNotRepeatUntilTheirPoolIsUsedUp()
        {
            // 76 draws span two full pools of 38.
            var generic = Enumerable.Range(0, 76).Select(x => ColorMaps.GenericColor).ToList();
            Assert.Equal(38, generic.Take(38).Distinct().Count());
            Assert.Equal(38, generic.Skip(38).Distinct().Count());

            var dark = ColorMaps.DarkColors();
            // Weighted brightness sqrt(0.299R² + 0.587G² + 0.114B²) must be at most 127.5; both
            // sides are squared to skip the root.
            Assert.All(dark, x => Assert.True(0.299 * x.R * x.R + 0.587 * x.G * x.G + 0.114 * x.B * x.B <= 127.5 * 127.5));
            var drawn = Enumerable.Range(0, dark.Count).Select(x => ColorMaps.DarkColor).ToList();
            Assert.All(drawn, x => Assert.Contains(x, dark));
        }
    }
}
