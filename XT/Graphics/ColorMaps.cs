/*
 * Hands out display colors from two shared pools, drawn at random without replacement. A pool
 * refills only once it is empty, so no color repeats until its whole pool has been handed out. The
 * generic pool refills from a fixed palette, and the dark pool from DarkColors, which filters a
 * stepped RGB grid by perceived darkness. The pools and the random generator are static, so all
 * callers share one draw sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
namespace XT.Graphics
{
    public static class ColorMaps
    {
        static readonly Random _random = new Random();
        static readonly List<Color> _genericColors= new List<Color>();
        static List<Color> _darkColors = new List<Color>();
        static readonly List<Color> GENERICCOLORS = new List<Color>
        {
            Color.FromArgb(102, 0, 14),
Color.FromArgb(127, 0, 51),
Color.FromArgb(0, 179, 119),
Color.FromArgb(222, 115, 230),
Color.FromArgb(238, 0, 255),
Color.FromArgb(102, 54, 0),
Color.FromArgb(127, 57, 32),
Color.FromArgb(178, 71, 0),
Color.FromArgb(229, 191, 115),
Color.FromArgb(255, 170, 0),
Color.FromArgb(27, 0, 102),
Color.FromArgb(127, 106, 64),
Color.FromArgb(178, 89, 89),
Color.FromArgb(161, 230, 115),
Color.FromArgb(255, 64, 64),
Color.FromArgb(51, 51, 102),
Color.FromArgb(96, 96, 128),
Color.FromArgb(176, 179, 134),
Color.FromArgb(115, 145, 230),
Color.FromArgb(255, 64, 115),
Color.FromArgb(51, 85, 102),
Color.FromArgb(143, 0, 153),
Color.FromArgb(27, 204, 0),
Color.FromArgb(230, 172, 172),
Color.FromArgb(140, 64, 255),
Color.FromArgb(77, 102, 83),
Color.FromArgb(38, 145, 153),
Color.FromArgb(51, 153, 204),
Color.FromArgb(218, 172, 230),
Color.FromArgb(128, 255, 246),
Color.FromArgb(102, 80, 77),
Color.FromArgb(38, 38, 153),
Color.FromArgb(204, 143, 102),
Color.FromArgb(255, 0, 170),
Color.FromArgb(85, 128, 0),
Color.FromArgb(153, 77, 117),
Color.FromArgb(129, 102, 204),
Color.FromArgb(238, 255, 0)
        };

        public static Color GenericColor
        {
            get
            {
                if (_genericColors.Count == 0)
                {
                    _genericColors.AddRange(GENERICCOLORS);
                }

                // NextDouble is in [0,1), so the index runs from 0 to Count-1; with 5 colors left,
                // 0.93 gives index 4.
                Color c =  _genericColors[(int)(_random.NextDouble() * _genericColors.Count)];
                _genericColors.Remove(c);
                return c;
            }
        }
        public static Color DarkColor
        {
            get
            {
                if (_darkColors.Count == 0)
                {
                    _darkColors.AddRange(DarkColors());
                }

                Color c = _darkColors[(int)(_random.NextDouble() * _darkColors.Count)];
                _darkColors.Remove(c);
                return c;
            }
        }

        public static List<Color> DarkColors()
        {
            List<Color> result = new List<Color>();
            // The steps of 35, 35 and 95 give r in 50..225 (6 values), g in 40..250 (7 values) and
            // b in 50, 145 and 240, so there are 126 candidates before filtering.
            for (int r = 50; r < 255; r += 35)
            {
                for (int g = 40; g < 255; g += 35)
                {
                    for (int b = 50; b < 255; b += 95)
                    {
                        // Perceived brightness with 0.299/0.587/0.114 weights; darkness is 1
                        // minus that brightness on a 0..1 scale.
                        double darkness = 1 - Math.Sqrt(0.299 * r * r + 0.587 * g * g + 0.114 * b * b) / 255;
                        // E.g. (50,40,50): the root of 747.5+939.2+285 is about 44.4, so darkness
                        // is 0.83 and the color is kept; (225,250,240) gives darkness near 0.05
                        // and is dropped.
                        if (darkness >= 0.5)
                        {
                            result.Add(Color.FromArgb(Math.Min(r, 255), Math.Min(g, 255), Math.Min(b, 255)));
                        }
                    }
                }
            }
            return result;
        }
    }
}
