using System.Drawing;
using System.Linq;

namespace TalroZo.Util
{
    /// <summary>
    /// 64-bit average hashes of images, and how alike two hashes are.
    /// </summary>
    public static class ImageHashing
    {
        /// <summary>
        /// Number of set bits of each byte value; zero until Initialize fills it.
        /// </summary>
        private static readonly byte[] s_BitCounts = new byte[256];

        public static void Initialize()
        {
            for (int i = 1; i < s_BitCounts.Length; i++)
            {
                s_BitCounts[i] = (byte)(s_BitCounts[i >> 1] + (i & 1));
            }
        }

        /// <summary>
        /// Draws the image at 8x8 and sets the bit of each pixel whose gray level is at or above
        /// the mean of all 64, the top-left pixel being the most significant bit.
        /// </summary>
        public static ulong AverageHash(Image image)
        {
            using (var small = new Bitmap(image, 8, 8))
            {
                var grays = new double[64];
                for (int i = 0; i < grays.Length; i++)
                {
                    Color pixel = small.GetPixel(i % 8, i / 8);
                    grays[i] = (pixel.R + pixel.G + pixel.B) / 3.0;
                }

                double mean = grays.Average();
                ulong hash = 0;
                for (int i = 0; i < grays.Length; i++)
                {
                    if (grays[i] >= mean)
                    {
                        hash |= 1UL << (63 - i);
                    }
                }

                return hash;
            }
        }

        /// <summary>
        /// The percentage of equal bits, 100 for identical hashes.
        /// </summary>
        public static double Similarity(ulong a, ulong b)
        {
            ulong differing = a ^ b;
            int differingBits = 0;
            for (int shift = 0; shift < 64; shift += 8)
            {
                differingBits += s_BitCounts[(differing >> shift) & 0xFF];
            }

            return (64 - differingBits) * 100.0 / 64;
        }
    }
}
