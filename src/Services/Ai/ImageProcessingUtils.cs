using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PriraLix.Services.Ai;

/// <summary>
/// A decoded frame: BGRA32 pixels, row after row without padding (stride = Width * 4).
/// </summary>
public sealed record DecodedBgraFrame(int Width, int Height, byte[] Pixels);

/// <summary>
/// A plate-like region in full-frame pixels, with the share of moving pixels around it and its
/// heuristic score.
/// </summary>
public readonly record struct PlateCandidateBox(int X, int Y, int W, int H, int MotionPct, double Score);

/// <summary>
/// Pixel helpers shared by both recognition engines. Regions are given in frame pixels and are
/// clamped to the frame, so a box that runs past an edge is cut rather than failing.
/// </summary>
public static class ImageProcessingUtils
{
    public static DecodedBgraFrame DecodeJpegBgra(byte[] jpeg)
    {
        using var ms = new MemoryStream(jpeg);
        // OnLoad decodes everything before the stream is closed; the frame is then converted
        // to BGRA32 so every caller can index 4 bytes per pixel.
        BitmapSource src = BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (src.Format != PixelFormats.Bgra32)
            src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int stride = src.PixelWidth * 4;
        var pixels = new byte[stride * src.PixelHeight];
        src.CopyPixels(pixels, stride, 0);
        return new DecodedBgraFrame(src.PixelWidth, src.PixelHeight, pixels);
    }

    /// <summary>
    /// The region as outW x outH grey bytes, each the mean luma of the source pixels it covers;
    /// when upscaling, an output pixel takes the one source pixel under it.
    /// </summary>
    public static byte[] BgraToMotionGray(DecodedBgraFrame frame, int x, int y, int w, int h, int outW, int outH)
    {
        ClampRegion(frame, ref x, ref y, ref w, ref h);
        var px = frame.Pixels;
        int stride = frame.Width * 4;
        var gray = new byte[outW * outH];
        for (int oy = 0; oy < outH; oy++)
        {
            int sy0 = y + oy * h / outH;
            int sy1 = Math.Max(sy0 + 1, y + (oy + 1) * h / outH);
            for (int ox = 0; ox < outW; ox++)
            {
                int sx0 = x + ox * w / outW;
                int sx1 = Math.Max(sx0 + 1, x + (ox + 1) * w / outW);
                long sum = 0;
                for (int sy = sy0; sy < sy1; sy++)
                {
                    int row = sy * stride;
                    for (int sx = sx0; sx < sx1; sx++)
                    {
                        int i = row + sx * 4;
                        sum += 299 * px[i + 2] + 587 * px[i + 1] + 114 * px[i];
                    }
                }
                gray[oy * outW + ox] = (byte)(sum / (1000L * (sy1 - sy0) * (sx1 - sx0)));
            }
        }
        return gray;
    }

    /// <summary>The region resampled bilinearly to outW x outH BGRA bytes.</summary>
    public static byte[] ResizeBilinearBgra(DecodedBgraFrame frame, int x, int y, int w, int h, int outW, int outH)
    {
        ClampRegion(frame, ref x, ref y, ref w, ref h);
        var px = frame.Pixels;
        int stride = frame.Width * 4;
        var dst = new byte[outW * outH * 4];
        double sxScale = (double)w / outW, syScale = (double)h / outH;
        for (int oy = 0; oy < outH; oy++)
        {
            // Pixel centres are aligned, so a 2x upscale samples between source pixels.
            double fy = Math.Clamp((oy + 0.5) * syScale - 0.5, 0, h - 1);
            int y0 = (int)fy, y1 = Math.Min(h - 1, y0 + 1);
            double wy = fy - y0;
            for (int ox = 0; ox < outW; ox++)
            {
                double fx = Math.Clamp((ox + 0.5) * sxScale - 0.5, 0, w - 1);
                int x0 = (int)fx, x1 = Math.Min(w - 1, x0 + 1);
                double wx = fx - x0;
                int i00 = (y + y0) * stride + (x + x0) * 4, i01 = (y + y0) * stride + (x + x1) * 4;
                int i10 = (y + y1) * stride + (x + x0) * 4, i11 = (y + y1) * stride + (x + x1) * 4;
                int o = (oy * outW + ox) * 4;
                for (int c = 0; c < 4; c++)
                {
                    double top = px[i00 + c] + (px[i01 + c] - px[i00 + c]) * wx;
                    double bottom = px[i10 + c] + (px[i11 + c] - px[i10 + c]) * wx;
                    dst[o + c] = (byte)Math.Round(top + (bottom - top) * wy);
                }
            }
        }
        return dst;
    }

    /// <summary>
    /// Writes the region as a JPEG whose longer side is <paramref name="size"/> pixels, keeping
    /// the region's aspect ratio.
    /// </summary>
    public static void SaveCropJpeg(DecodedBgraFrame frame, int x, int y, int w, int h, int size, string path, int quality)
    {
        ClampRegion(frame, ref x, ref y, ref w, ref h);
        double scale = (double)size / Math.Max(w, h);
        int outW = Math.Max(1, (int)Math.Round(w * scale));
        int outH = Math.Max(1, (int)Math.Round(h * scale));
        var bgra = ResizeBilinearBgra(frame, x, y, w, h, outW, outH);
        var bmp = BitmapSource.Create(outW, outH, 96, 96, PixelFormats.Bgra32, null, bgra, outW * 4);
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        encoder.Save(fs);
    }

    private static void ClampRegion(DecodedBgraFrame frame, ref int x, ref int y, ref int w, ref int h)
    {
        x = Math.Clamp(x, 0, frame.Width - 1);
        y = Math.Clamp(y, 0, frame.Height - 1);
        w = Math.Clamp(w, 1, frame.Width - x);
        h = Math.Clamp(h, 1, frame.Height - y);
    }

    /// <summary>
    /// Least-squares similarity (rotation, uniform scale and shift, no reflection) taking each
    /// src point onto its dst point. Returns {a, b, tx, ty} with x' = a*x - b*y + tx and
    /// y' = b*x + a*y + ty.
    /// </summary>
    public static double[] EstimateSimilarityTransform(IReadOnlyList<double[]> src, IReadOnlyList<double[]> dst)
    {
        int n = Math.Min(src.Count, dst.Count);
        double msx = 0, msy = 0, mdx = 0, mdy = 0;
        for (int i = 0; i < n; i++)
        {
            msx += src[i][0]; msy += src[i][1];
            mdx += dst[i][0]; mdy += dst[i][1];
        }
        msx /= n; msy /= n; mdx /= n; mdy /= n;

        double sxx = 0, numA = 0, numB = 0;
        for (int i = 0; i < n; i++)
        {
            double x = src[i][0] - msx, y = src[i][1] - msy;
            double u = dst[i][0] - mdx, v = dst[i][1] - mdy;
            sxx += x * x + y * y;
            numA += x * u + y * v;
            numB += x * v - y * u;
        }
        // Coincident source points carry no scale or angle; a pure shift keeps the warp defined.
        if (sxx < 1e-12) return new[] { 1.0, 0.0, mdx - msx, mdy - msy };

        double a = numA / sxx, b = numB / sxx;
        return new[] { a, b, mdx - (a * msx - b * msy), mdy - (b * msx + a * msy) };
    }

    /// <summary>
    /// outW x outH BGRA pixels where output pixel (u, v) shows the frame at the inverse of the
    /// transform from EstimateSimilarityTransform, sampled bilinearly; points off the frame are
    /// black, as in OpenCV's warpAffine with a zero border.
    /// </summary>
    public static byte[] WarpSimilarityBgra(DecodedBgraFrame frame, double[] m, int outW, int outH)
    {
        double a = m[0], b = m[1], tx = m[2], ty = m[3];
        double det = a * a + b * b;
        var dst = new byte[outW * outH * 4];
        if (det < 1e-12) return dst;

        var px = frame.Pixels;
        int stride = frame.Width * 4;
        for (int v = 0; v < outH; v++)
        {
            for (int u = 0; u < outW; u++)
            {
                double du = u - tx, dv = v - ty;
                double sx = (a * du + b * dv) / det;
                double sy = (-b * du + a * dv) / det;
                int o = (v * outW + u) * 4;
                dst[o + 3] = 255;
                if (sx < 0 || sy < 0 || sx > frame.Width - 1 || sy > frame.Height - 1) continue;

                int x0 = (int)sx, y0 = (int)sy;
                int x1 = Math.Min(frame.Width - 1, x0 + 1), y1 = Math.Min(frame.Height - 1, y0 + 1);
                double wx = sx - x0, wy = sy - y0;
                int i00 = y0 * stride + x0 * 4, i01 = y0 * stride + x1 * 4;
                int i10 = y1 * stride + x0 * 4, i11 = y1 * stride + x1 * 4;
                for (int c = 0; c < 3; c++)
                {
                    double top = px[i00 + c] + (px[i01 + c] - px[i00 + c]) * wx;
                    double bottom = px[i10 + c] + (px[i11 + c] - px[i10 + c]) * wx;
                    dst[o + c] = (byte)Math.Round(top + (bottom - top) * wy);
                }
            }
        }
        return dst;
    }

    /// <summary>
    /// Variance of the 4-neighbour Laplacian of the region's 8-bit luma, the usual blur measure
    /// (OpenCV's Laplacian with ksize 1, then var); higher is sharper. Regions under 3x3 give 0.
    /// </summary>
    public static double LaplacianVariance(DecodedBgraFrame frame, int x, int y, int w, int h)
    {
        ClampRegion(frame, ref x, ref y, ref w, ref h);
        if (w < 3 || h < 3) return 0;

        var px = frame.Pixels;
        int stride = frame.Width * 4;
        var gray = new int[w * h];
        for (int yy = 0; yy < h; yy++)
            for (int xx = 0; xx < w; xx++)
            {
                int i = (y + yy) * stride + (x + xx) * 4;
                gray[yy * w + xx] = (299 * px[i + 2] + 587 * px[i + 1] + 114 * px[i]) / 1000;
            }

        // Only interior pixels are used, so the border never adds a false edge.
        double sum = 0, sumSq = 0;
        int count = 0;
        for (int yy = 1; yy < h - 1; yy++)
            for (int xx = 1; xx < w - 1; xx++)
            {
                int i = yy * w + xx;
                double lap = gray[i - 1] + gray[i + 1] + gray[i - w] + gray[i + w] - 4 * gray[i];
                sum += lap;
                sumSq += lap * lap;
                count++;
            }
        double mean = sum / count;
        return Math.Max(0, sumSq / count - mean * mean);
    }
}
