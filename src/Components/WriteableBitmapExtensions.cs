/*
 * Provides pixel routines for WriteableBitmap, whose Pixels array holds one premultiplied ARGB int
 * per pixel, row by row. Fade darkens every pixel in place. Blit copies a source rectangle into a
 * destination rectangle, scaling by nearest neighbour, optionally tinting, and combining with the
 * destination by the chosen BlendMode. The shorter Blit overloads supply white (no tint), alpha
 * blending, or a destination the size of the source rectangle, and each of them ends in the full
 * overload.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SuperTowerDefense.Components
{
    public static class WriteableBitmapExtensions
    {
        private static int blend(int a, int b, int c)
        {
            // Applies two scaled products in a row, a·b/255 and then times c over 255. Tinting
            // uses it to scale a channel by the tint color and then by the tint alpha.
            return ((((((a * b) * 0x00008081) >> 0x17) * c) * 0x00008081) >> 0x17);
        }

        private static int blend(byte a, byte b)
        {
            // Multiplying by 0x8081 and shifting right by 23 approximates division by 255; for
            // example, 255·255 gives 255 and 128·255 gives 128.
            return ((a * b * 0x00008081) >> 0x17);
        }

        private static int blend(int a, int b)
        {
            return ((a * b * 0x00008081) >> 0x17);
        }

        public static void Fade(this WriteableBitmap bmp, int fadeAmount, bool fadeAlpha)
        {
            int len = bmp.Pixels.Length;

            for (int i = 0; i < len; i++)
            {
                // Each channel is unpacked by shift and mask, lowered by 10 with a floor of 0, and
                // packed back. Alpha is lowered only when fadeAlpha is set.
                int pixel = bmp.Pixels[i];
                int pa = (pixel >> 24) & 0xff;
                int pr = (pixel >> 16) & 0xff;
                int pg = (pixel >> 8) & 0xff;
                int pb = (pixel) & 0xff;

                if (fadeAlpha)
                    pa = Math.Max(0, pa - 10);

                pr = Math.Max(0, pr - 10);
                pg = Math.Max(0, pg - 10);
                pb = Math.Max(0, pb - 10);

                bmp.Pixels[i] = (pa << 24 | pr << 16 | pg << 8 | pb);
            }
        }

        public static void Blit(WriteableBitmap bmp, Point destPosition, WriteableBitmap source, Rect sourceRect, Color color, BlendMode blendMode)
        {
            // The destination takes the source rectangle's size, so this overload copies without
            // scaling.
            var destRect = new Rect(destPosition, new Size(sourceRect.Width, sourceRect.Height));
            Blit(bmp, destRect, source, sourceRect, color, blendMode);
        }

        public static void Blit(WriteableBitmap bmp, Rect destRect, WriteableBitmap source, Rect sourceRect, BlendMode blendMode)
        {
            Blit(bmp, destRect, source, sourceRect, Colors.White, blendMode);
        }

        public static void Blit(WriteableBitmap bmp, Rect destRect, WriteableBitmap source, Rect sourceRect)
        {
            Blit(bmp, destRect, source, sourceRect, Colors.White, BlendMode.AlphaBlend);
        }

        public static void Blit(WriteableBitmap bmp, Rect destRect, WriteableBitmap source, Rect sourceRect, Color color, BlendMode blendMode)
        {
            // A fully transparent tint would draw nothing, so the method returns before touching
            // any pixels.
            if (color.A == 0)
            {
                return;
            }

            int w = (int)destRect.Width;
            int h = (int)destRect.Height;

            int dbw = bmp.PixelWidth;
            int dbh = bmp.PixelHeight;

            // A destination rectangle that misses the bitmap entirely has nothing to write.
            // Partial overlaps are clipped row by row and column by column below.
            var destBounds = new Rect(0, 0, dbw, dbh);
            destBounds.Intersect(destRect);

            if (destBounds.IsEmpty)
            {
                return;
            }

            int sbw = source.PixelWidth;

            int[] spixels = source.Pixels;
            int[] dpixels = bmp.Pixels;

            int slen = spixels.Length;
            int dlen = dpixels.Length;

            int sourceIndex = -1;
            int spixel = -1;
            int spixela = 0, spixelr = 0, spixelg = 0, spixelb = 0;
            int dpixela, dpixelr, dpixelg, dpixelb;

            int dx = (int)destRect.X;
            int dy = (int)destRect.Y;

            int ca = color.A;
            int cr = color.R;
            int cg = color.G;
            int cb = color.B;

            // White means no tint, so the per-pixel tint math is skipped for it.
            bool hasColor = (color != Colors.White);

            // This is the number of source pixels stepped per destination pixel. A 10-pixel-wide
            // source drawn 20 wide gives 0.5, so each source column is used twice.
            double incX = sourceRect.Width / destRect.Width;
            double incY = sourceRect.Height / destRect.Height;

            int sx = (int)sourceRect.X;
            int sy = (int)sourceRect.Y;

            // These hold the last source coordinates read, so repeated samples caused by upscaling
            // reuse the unpacked pixel.
            int lastSiX = -1;
            int lastSiY = -1;

            double siy = sy;

            for (int iy = dy, dsty = 0; dsty < h; iy++, dsty++)
            {
                // Rows outside the bitmap are skipped, but the source row still advances so later
                // rows stay aligned.
                if (iy < 0 || iy >= dbh)
                {
                    siy += incY;
                    continue;
                }

                double six = sx;
                int di = dx + (iy * dbw);
                int ix = dx;

                spixel = spixels[0];
                for (int dstx = 0; dstx < w; ix++, di++, six += incX, dstx++)
                {
                    // Columns outside the bitmap are skipped, while the loop increments still
                    // advance di and six.
                    if (ix < 0 || ix >= dbw)
                    {
                        continue;
                    }

                    int isi = (int)six;

                    if (isi != lastSiX || (int)siy != lastSiY)
                    {
                        sourceIndex = isi + ((int)siy * sbw);

                        // An index outside the source array is treated as fully transparent.
                        if (sourceIndex < 0 || sourceIndex >= slen)
                        {
                            spixela = 0;
                        }
                        else
                        {
                            spixel = spixels[sourceIndex];
                            spixela = (byte)(spixel >> 0x18 & 0xff);
                            spixelr = (byte)(spixel >> 0x10 & 0xff);
                            spixelg = (byte)(spixel >> 0x8 & 0xff);
                            spixelb = (byte)(spixel & 0xff);

                            // Tinting keeps premultiplied form: alpha becomes a·ca/255 and each
                            // channel s·c/255·ca/255.
                            if (hasColor && spixela != 0)
                            {
                                spixela = (byte)blend(spixela, ca);
                                spixelr = blend(spixelr, cr, ca);
                                spixelg = blend(spixelg, cg, ca);
                                spixelb = blend(spixelb, cb, ca);
                                spixel = (spixela << 24) | (spixelr << 0x10) | (spixelg << 0x8) | spixelb;
                            }
                        }

                        lastSiX = isi;
                        lastSiY = (int)siy;
                    }

                    // BlendMode.None overwrites the destination with the source pixel, whatever
                    // its alpha.
                    if (blendMode == BlendMode.None)
                    {
                        dpixels[di] = spixel;
                        continue;
                    }

                    // In the other modes a transparent source leaves the destination unchanged.
                    if (spixela == 0)
                    {
                        continue;
                    }

                    int dpixel = dpixels[di];
                    dpixela = (dpixel >> 0x18) & 0xff;

                    // An opaque source or an empty destination makes alpha blending equal to a
                    // plain copy, so it is done directly.
                    if ((spixela == 255 || dpixela == 0) && (blendMode != BlendMode.Additive && blendMode != BlendMode.Subtractive))
                    {
                        dpixels[di] = spixel;
                        continue;
                    }

                    spixelr = ((spixel >> 0x10) & 0xff);
                    spixelg = ((spixel >> 0x8) & 0xff);
                    spixelb = (spixel & 0xff);

                    dpixelr = ((dpixel >> 0x10) & 0xff);
                    dpixelg = ((dpixel >> 0x8) & 0xff);
                    dpixelb = (dpixel & 0xff);

                    if (blendMode == BlendMode.AlphaBlend)
                    {
                        // Premultiplied source-over: each result channel is the source plus the
                        // destination scaled by (255 − source alpha)/255. A source alpha of 128
                        // keeps about half of the destination.
                        dpixel = (spixela + blend(dpixela, 255 - spixela)) << 0x18
                            | (spixelr + blend(dpixelr, 255 - spixela)) << 0x10
                                | (spixelg + blend(dpixelg, 255 - spixela)) << 0x8
                                    | (spixelb + blend(dpixelb, (255 - spixela)));
                    }
                    else if (blendMode == BlendMode.Additive)
                    {
                        // Alpha is summed and capped at 255, and each color channel is capped at
                        // that alpha, so the result stays a valid premultiplied pixel.
                        int save = Math.Min(255, spixela + dpixela);
                        dpixel = Math.Min(255, spixela + dpixela) << 0x18
                            | Math.Min(save, spixelr + dpixelr) << 0x10
                                | Math.Min(save, spixelg + dpixelg) << 0x8
                                    | Math.Min(save, spixelb + dpixelb);
                    }
                    else if (blendMode == BlendMode.Subtractive)
                    {
                        // Destination alpha is kept; each channel drops by the source channel and
                        // is held between 0 and that alpha.
                        int alpha = dpixela;

                        dpixel = alpha << 0x18
                            | Math.Max(0, Math.Min(alpha, dpixelr - spixelr)) << 0x10
                                | Math.Max(0, Math.Min(alpha, dpixelg - spixelg)) << 0x8
                                    | Math.Max(0, Math.Min(alpha, dpixelb - spixelb));
                    }

                    dpixels[di] = dpixel;
                }
                // The source row advances once per destination row, which gives the vertical
                // nearest-neighbour scaling.
                siy += incY;
            }
        }
    }
}
