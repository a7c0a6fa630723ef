/*
 * Checks three PixelFix detection routines on synthetic frames: the brightness check, the
 * dead-pixel search and the colour-plane search. Frame fills a mono frame at level 10, or a Bayer
 * frame from a repeating 2x2 cell, then overwrites the listed pixels.
 */
using System.Drawing;
using TIS.Imaging;
using Xunit;

namespace PixelFix.Tests
{
    public class DetectionTests
    {
        /// <summary>
        /// Levels of the 2x2 Bayer cell, indexed by (y % 2) * 2 + x % 2; for example, pixel (1, 0)
        /// gives index 1 and level 128.
        /// </summary>
        private static readonly byte[] BayerLevels = { 150, 128, 128, 106 };

        /// <summary>
        /// A frame of the given levels with some pixels set: x, y, value, ...
        /// </summary>
        private static ImageBuffer Frame(int width, int height, bool bayer, params int[] spots)
        {
            var pixels = new byte[width * height];
            for (int y = 0; y < height; ++y)
                for (int x = 0; x < width; ++x)
                    pixels[y * width + x] = bayer ? BayerLevels[(y % 2) * 2 + x % 2] : (byte)10;
            for (int i = 0; i < spots.Length; i += 3)
                pixels[spots[i + 1] * width + spots[i]] = (byte)spots[i + 2];
            return new ImageBuffer(width, height, pixels);
        }

        [Fact]
        public void BrightnessIsTheMeanWithinInclusiveBounds()
        {
            var frame = Frame(2, 2, false, 1, 1, 50); // mean 20

            // Both bounds are inclusive, so a range of 20 to 20 accepts a mean of exactly 20.
            Assert.True(PixelFix.CheckImageBrightness(frame, 20, 20));
            Assert.False(PixelFix.CheckImageBrightness(frame, 21, 30));
            Assert.False(PixelFix.CheckImageBrightness(frame, 0, 19));
        }

        [Fact]
        public void DeadPixelsAreAboveTheThresholdBrightestFirstUpToTheLimit()
        {
            // Pixel (6, 6) at level 100 sits exactly at the threshold and is never reported, so
            // the threshold is exclusive. Results are ordered 250, 200, 150 and cut at the limit.
            var frame = Frame(8, 8, false, 1, 1, 150, 5, 2, 250, 3, 6, 200, 6, 6, 100);

            Assert.Equal(new[] { new Point(5, 2), new Point(3, 6) }, PixelFix.FindDeadPixels(frame, 100, 2));
            Assert.Equal(new[] { new Point(5, 2), new Point(3, 6), new Point(1, 1) }, PixelFix.FindDeadPixels(frame, 100, 10));
        }

        [Fact]
        public void BadColourPlanePixelsStandOffTheirPlaneNeighboursWorstFirstUpToTheLimit()
        {
            // a corner pixel with two plane neighbours, one too dark, one far too bright
            var frame = Frame(16, 16, true, 0, 0, 230, 7, 6, 68, 9, 9, 206);

            // Deviation from the plane level: (9, 9) is 206 against 106 (100 off), (0, 0) is 230
            // against 150 (80 off), and (7, 6) is 68 against 128 (60 off). That gives the
            // worst-first order.
            Assert.Equal(new[] { new Point(9, 9), new Point(0, 0) }, PixelFix.FindBadColorPlanePixels(frame, 2));
            Assert.Equal(new[] { new Point(9, 9), new Point(0, 0), new Point(7, 6) }, PixelFix.FindBadColorPlanePixels(frame, 10));
        }
    }
}
