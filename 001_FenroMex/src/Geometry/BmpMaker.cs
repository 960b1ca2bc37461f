using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RCMGeometry
{
    /// <summary>
    /// A 32-bit BGRA bitmap kept in memory and written out as a BMP file (BITMAPV4 header with
    /// an alpha mask, so transparent pixels stay transparent). Rows are stored bottom-up, as BMP
    /// keeps them, so SetPixel(row, col) with row counted from the bottom draws north-up when
    /// row is local y.
    /// </summary>
    public class BmpMaker
    {
        private const int HeaderSize = 14 + 108;
        private readonly int width_;
        private readonly int height_;
        private readonly byte[] pixels_;

        public BmpMaker(int width, int height)
        {
            width_ = width;
            height_ = height;
            pixels_ = new byte[width * height * 4];
        }

        public void Clear(int r, int g, int b, int a)
        {
            for (int i = 0; i < pixels_.Length; i += 4)
                Store(i, r, g, b, a);
        }

        /// <summary>
        /// Pixels outside the bitmap are ignored.
        /// </summary>
        public void SetPixel(int row, int col, int r, int g, int b, int a)
        {
            if (row < 0 || row >= height_ || col < 0 || col >= width_)
                return;
            Store((row * width_ + col) * 4, r, g, b, a);
        }

        private void Store(int i, int r, int g, int b, int a)
        {
            pixels_[i] = (byte)b;
            pixels_[i + 1] = (byte)g;
            pixels_[i + 2] = (byte)r;
            pixels_[i + 3] = (byte)a;
        }

        public byte[] Generate()
        {
            var stream = new MemoryStream(HeaderSize + pixels_.Length);
            var writer = new BinaryWriter(stream);
            // BITMAPFILEHEADER
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(HeaderSize + pixels_.Length);
            writer.Write(0);
            writer.Write(HeaderSize);
            // BITMAPV4HEADER: 32 bpp, BI_BITFIELDS, masks R, G, B, A, sRGB colour space
            writer.Write(108);
            writer.Write(width_);
            writer.Write(height_);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(3);
            writer.Write(pixels_.Length);
            writer.Write(2835);
            writer.Write(2835);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0x00FF0000);
            writer.Write(0x0000FF00);
            writer.Write(0x000000FF);
            writer.Write(unchecked((int)0xFF000000));
            writer.Write(0x73524742);
            writer.Write(new byte[48]);
            writer.Write(pixels_);
            return stream.ToArray();
        }

        /// <summary>
        /// Runs draw on a worker thread; the image reads the finished BMP when it loads.
        /// </summary>
        public static ImageSource GenerateThreaded(Func<BmpMaker> draw)
        {
            var bytes = Task.Run(() => draw().Generate());
            return ImageSource.FromStream(async token => (Stream)new MemoryStream(await bytes));
        }
    }
}
