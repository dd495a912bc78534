/*
 * Builds a small PNG in memory for the picture tests. It also checks that a file saved by the code
 * under test carries the PNG signature letters in bytes 1 to 3.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DataLayer.Tests
{
    public static class Pictures
    {
        public static byte[] Png()
        {
            using (Bitmap bitmap = new Bitmap(4, 3))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.SetPixel(1, 1, Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static bool IsPng(string file)
        {
            byte[] head = File.ReadAllBytes(file);
            return head.Length > 8 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G';
        }
    }
}
