/*
 * Post-processes preview bitmaps by working on a raw BGRA byte copy and re-encoding the result as
 * a frozen, PNG-backed BitmapImage. RemoverFundo makes near-white pixels transparent.
 * CropWhitespace trims the image to the bounding box of the remaining content plus a margin.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Tratamento da prévia exportada: fundo branco transparente e recorte das margens vazias.</summary>
    public static class ImageHelper
    {
        public static BitmapImage RemoverFundo(BitmapImage origem, int tolerancia)
        {
            var (px, w, h, stride) = _Pixels(origem);
            // A pixel whose blue, green and red values are all at least 255 - tolerancia gets
            // alpha 0; with tolerancia 10 that means 245 and up. The colour bytes are left
            // unchanged.
            for (int i = 0; i < px.Length; i += 4)
                if (px[i] >= 255 - tolerancia && px[i + 1] >= 255 - tolerancia && px[i + 2] >= 255 - tolerancia)
                    px[i + 3] = 0;
            return _ParaBitmapImage(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride));
        }

        public static BitmapImage CropWhitespace(BitmapImage origem, int margem)
        {
            var (px, w, h, stride) = _Pixels(origem);
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * stride + x * 4;
                    // A pixel counts as empty when its alpha is 0 or all three colour bytes are
                    // above 245.
                    bool vazio = px[i + 3] == 0 || (px[i] > 245 && px[i + 1] > 245 && px[i + 2] > 245);
                    if (vazio) continue;
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                }
            // No content pixel was found, so the input is returned unchanged.
            if (maxX < 0) return origem;
            // The margin is clamped to the image: content at x 10 to 20 with margem 5 in an image
            // 100 wide crops x 5 to 25, a width of 21.
            minX = Math.Max(0, minX - margem); minY = Math.Max(0, minY - margem);
            maxX = Math.Min(w - 1, maxX + margem); maxY = Math.Min(h - 1, maxY + margem);
            var fonte = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
            var recorte = new CroppedBitmap(fonte, new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
            return _ParaBitmapImage(recorte);
        }

        private static (byte[] px, int w, int h, int stride) _Pixels(BitmapSource origem)
        {
            // Converting to Bgra32 fixes four bytes per pixel, so stride is w * 4 and pixel (x, y)
            // starts at y * stride + x * 4 as blue, green, red, alpha.
            var conv = new FormatConvertedBitmap(origem, PixelFormats.Bgra32, null, 0);
            int w = conv.PixelWidth, h = conv.PixelHeight, stride = w * 4;
            var px = new byte[h * stride];
            conv.CopyPixels(px, stride, 0);
            return (px, w, h, stride);
        }

        private static BitmapImage _ParaBitmapImage(BitmapSource fonte)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(fonte));
            var ms = new MemoryStream();
            enc.Save(ms);
            ms.Position = 0;
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the stream during EndInit, and Freeze lets the image be used from other
            // threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            return img;
        }
    }
}
