/*
 * Turns an image into a packed 24-bit pixel buffer, optionally turned a quarter turn clockwise,
 * and sends it to a printer Graphics through GDI StretchDIBits. Prepare builds the Raster24 and
 * Bounds sizes the target rectangle from a PrintPlan. Draw borrows the device handle and releases
 * it before the Graphics is used again.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace JalreLor {
    /// <summary>
    /// Rows run top to bottom in blue, green, red byte order, each padded to stride bytes.
    /// </summary>
    public sealed class Raster24 {
        public int width;
        public int height;
        public int stride;
        public byte[] bytes;

        /// <summary>
        /// Only 0 and 90 are accepted; anything else throws. The source is first drawn onto white,
        /// so transparent areas come out white.
        /// </summary>
        public static Raster24 Prepare(Image source, int rotation) {
            if (rotation != 0 && rotation != 90) throw new Exception("Desteklenmeyen baskı dönüşü.");
            using (Bitmap prepared = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                using (Graphics draw = Graphics.FromImage(prepared)) {
                    draw.Clear(Color.White);
                    draw.DrawImage(source, 0, 0, source.Width, source.Height);
                }
                // Row length rounds up to a multiple of four bytes, as DIBs require: width 5 gives
                // 15 bytes, padded to 16.
                int srcStride = checked((prepared.Width * 3 + 3) & ~3);
                Raster24 raster = new Raster24 { width = prepared.Width, height = prepared.Height, stride = srcStride, bytes = new byte[checked(srcStride * prepared.Height)] };
                System.Drawing.Imaging.BitmapData data = prepared.LockBits(new Rectangle(0, 0, prepared.Width, prepared.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                try {
                    // Copies row by row because the locked bitmap's stride can differ from
                    // srcStride; padding bytes stay zero.
                    for (int y = 0; y < prepared.Height; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), raster.bytes, y * srcStride, prepared.Width * 3);
                } finally { prepared.UnlockBits(data); }
                if (rotation == 0) return raster;
                int dstStride = checked((raster.height * 3 + 3) & ~3);
                Raster24 rotated = new Raster24 { width = raster.height, height = raster.width, stride = dstStride, bytes = new byte[checked(dstStride * raster.width)] };
                // Source pixel (x, y) lands in row x, column height-1-y, a clockwise quarter turn:
                // the top-left pixel becomes the top-right one.
                for (int y = 0; y < raster.height; y++) for (int x = 0; x < raster.width; x++) {
                    int src = y * raster.stride + x * 3;
                    int dst = x * dstStride + ((raster.height - 1 - y) * 3);
                    rotated.bytes[dst] = raster.bytes[src]; rotated.bytes[dst + 1] = raster.bytes[src + 1]; rotated.bytes[dst + 2] = raster.bytes[src + 2];
                }
                return rotated;
            }
        }

        /// <summary>
        /// A pixel counts as content when any channel is below 250. With no such pixel, right stays
        /// -1, below left, and Rectangle.Empty is returned.
        /// </summary>
        public static Rectangle ContentBounds(Raster24 r) {
            int left = r.width, top = r.height, right = -1, bottom = -1;
            for (int y = 0; y < r.height; y++) for (int x = 0; x < r.width; x++) {
                int i = y * r.stride + x * 3;
                if (r.bytes[i] < 250 || r.bytes[i + 1] < 250 || r.bytes[i + 2] < 250) { left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y); }
            }
            return right < left ? Rectangle.Empty : new Rectangle(left, top, right - left + 1, bottom - top + 1);
        }

        /// <summary>
        /// Treats the three destination points as corners of a parallelogram and sums absolute edge
        /// deltas: (100,50), (300,50), (100,200) give left 100, top 50, 200 by 150.
        /// </summary>
        public static Rectangle Bounds(PrintPlan plan) {
            PointF[] p = plan.Destination();
            float minX = Math.Min(p[0].X, Math.Min(p[1].X, p[2].X));
            float minY = Math.Min(p[0].Y, Math.Min(p[1].Y, p[2].Y));
            double width = Math.Abs(p[1].X - p[0].X) + Math.Abs(p[2].X - p[0].X);
            double height = Math.Abs(p[1].Y - p[0].Y) + Math.Abs(p[2].Y - p[0].Y);
            int left = (int)Math.Round(minX), top = (int)Math.Round(minY);
            return new Rectangle(left, top, (int)Math.Round(minX + width) - left, (int)Math.Round(minY + height) - top);
        }
    }

    public static class NativeRaster {
        [StructLayout(LayoutKind.Sequential)] private struct Header {
            public UInt32 size; public int width; public int height; public UInt16 planes; public UInt16 bits; public UInt32 compression; public UInt32 imageSize;
            public int xppm; public int yppm; public UInt32 used; public UInt32 important;
        }
        [DllImport("gdi32.dll", SetLastError = true)] private static extern int StretchDIBits(IntPtr dc, int x, int y, int width, int height, int sx, int sy, int sw, int sh, byte[] bits, ref Header info, uint usage, uint rop);
        [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll")] private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);

        public static void Draw(Graphics g, Raster24 raster, PrintPlan plan) {
            Rectangle bounds = Raster24.Bounds(plan);
            if (bounds.Width <= 0 || bounds.Height <= 0) throw new Exception("Baskı hedef alanı geçersiz.");
            // The negative height marks a top-down DIB, matching Raster24 row order.
            Header h = new Header { size = 40, width = raster.width, height = -raster.height, planes = 1, bits = 24, compression = 0, imageSize = (uint)raster.bytes.Length };
            IntPtr dc = g.GetHdc();
            try {
                // HALFTONE stretching; GDI expects the brush origin reset after selecting it.
                SetStretchBltMode(dc, 4);
                SetBrushOrgEx(dc, 0, 0, IntPtr.Zero);
                // SRCCOPY onto bounds; the result is the number of scan lines drawn.
                int lines = StretchDIBits(dc, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0, 0, raster.width, raster.height, raster.bytes, ref h, 0, 0x00CC0020);
                // Zero or GDI_ERROR means nothing was drawn, so the text carries the result and
                // the last Win32 code.
                if (lines == 0 || lines == -1) throw new Exception("Windows sürücüsü görsel satırlarını kabul etmedi. GDI sonucu: " + lines + "; Windows kodu: " + Marshal.GetLastWin32Error() + ". Fiziksel baskı doğrulanmadı.");
            } finally { g.ReleaseHdc(dc); }
        }
    }
}
