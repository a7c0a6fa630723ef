using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TIS.Imaging;

namespace PixelFix
{
    /// <summary>
    /// Finds defective pixels in a Y800 frame.
    /// </summary>
    static class PixelFix
    {
        /// <summary>
        /// How far a pixel may stand off its colour-plane neighbours.
        /// </summary>
        private const int ColorPlaneMargin = 50;

        /// <summary>
        /// A pixel's neighbours of the same colour plane: two pixels left, right, up and down.
        /// </summary>
        private static readonly Size[] ColorPlaneNeighbours = { new Size(-2, 0), new Size(2, 0), new Size(0, -2), new Size(0, 2) };

        /// <summary>
        /// True when the frame's mean brightness lies within low..high.
        /// </summary>
        public static bool CheckImageBrightness(ImageBuffer buffer, int low, int high)
        {
            long sum = 0;
            for (int y = 0; y < buffer.Height; ++y)
                for (int x = 0; x < buffer.Width; ++x)
                    sum += buffer[x, y];

            double mean = sum / (double)(buffer.Width * buffer.Height);
            return mean >= low && mean <= high;
        }

        /// <summary>
        /// The pixels brighter than threshold, brightest first, at most limit.
        /// </summary>
        public static List<Point> FindDeadPixels(ImageBuffer buffer, int threshold, int limit)
        {
            var found = new List<Tuple<int, Point>>();
            for (int y = 0; y < buffer.Height; ++y)
                for (int x = 0; x < buffer.Width; ++x)
                    if (buffer[x, y] > threshold)
                        found.Add(Tuple.Create((int)buffer[x, y], new Point(x, y)));

            return Worst(found, limit);
        }

        /// <summary>
        /// The pixels that stand off the mean of their colour-plane neighbours (two pixels away
        /// left, right, up and down, those inside the frame) by more than ColorPlaneMargin, worst
        /// first, at most limit.
        /// </summary>
        public static List<Point> FindBadColorPlanePixels(ImageBuffer buffer, int limit)
        {
            var found = new List<Tuple<int, Point>>();
            for (int y = 0; y < buffer.Height; ++y)
            {
                for (int x = 0; x < buffer.Width; ++x)
                {
                    int sum = 0, count = 0;
                    foreach (var offset in ColorPlaneNeighbours)
                    {
                        var p = new Point(x, y) + offset;
                        if (p.X >= 0 && p.Y >= 0 && p.X < buffer.Width && p.Y < buffer.Height)
                        {
                            sum += buffer[p.X, p.Y];
                            ++count;
                        }
                    }
                    if (count == 0)
                        continue;

                    int deviation = (int)Math.Abs(buffer[x, y] - sum / (double)count);
                    if (deviation > ColorPlaneMargin)
                        found.Add(Tuple.Create(deviation, new Point(x, y)));
                }
            }

            return Worst(found, limit);
        }

        private static List<Point> Worst(List<Tuple<int, Point>> found, int limit)
        {
            return found.OrderByDescending(f => f.Item1).Take(limit).Select(f => f.Item2).ToList();
        }
    }
}
