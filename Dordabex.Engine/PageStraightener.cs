/*
 * Estimates a small skew angle for a scanned page and can rotate a page by such an angle onto a
 * larger white canvas. FindCorrectionAngle samples dark pixels from the inner 90% of the image as
 * points centred on that region. It projects them onto tilted axes and scores how tightly they
 * bunch into bins, first in 0.5° steps and then in 0.05° steps around the best coarse angle. It
 * returns null whenever the evidence is weak. RotateWithoutCropping is independent of it: it
 * centres the source on an enlarged white RGB canvas and hands that canvas to a rotation
 * transform, keeping the source DPI.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NAPS2.Images;
using NAPS2.Images.Transforms;

namespace Dordabex.Engine;

public static class PageStraightener
{
    /// <summary>
    /// Both methods reject images outside these bounds; the pixel cap is compared against a long
    /// product so width times height cannot overflow int.
    /// </summary>
    private const int MinDimension = 16;
    private const int MaxDimension = 65536;
    private const long MaxPixels = 134217728L;
    /// <summary>
    /// RotateWithoutCropping also rejects any requested angle whose magnitude exceeds this value,
    /// so it bounds both the search range and accepted input.
    /// </summary>
    private const double MaxAngle = 7.0; // градусы, физически вменяемый предел для сканогубки
    private const double MinAngleDetection = 0.15; // мертвая зона, отсекающая авто-ложнопровыки

    /// <summary>
    /// Sampled pixels whose weighted luminance is below this value become projection points;
    /// brighter pixels are ignored.
    /// </summary>
    private const int DarkLuminanceThreshold = 140;

    /// <summary>
    /// Returns the best angle in degrees rounded to two decimals, or null for a null or
    /// out-of-bounds image, an unusable pixel lock, too little or too much ink, or a skew that is
    /// missing, too small or not clearly better than zero; cancellation throws.
    /// </summary>
    public static double? FindCorrectionAngle(IMemoryImage image, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (image == null) return null;

        int w = image.Width;
        int h = image.Height;
        if (w < MinDimension || h < MinDimension || w > MaxDimension || h > MaxDimension || (long)w * h > MaxPixels) return null;

        // A 5% margin is dropped on each side so border pixels yield no points, e.g. w=1000 gives
        // padX=50 and samples x from 50 to 949.
        int padX = (int)(w * 0.05);
        int padY = (int)(h * 0.05);
        int startX = padX;
        int endX = w - padX;
        int startY = padY;
        int endY = h - padY;

        int innerW = endX - startX;
        int innerH = endY - startY;

        if (innerW < MinDimension || innerH < MinDimension) return null;

        int maxSamples = 1000;
        // The step keeps at most about 1000 samples per axis, e.g. innerW=2000 and innerH=3000
        // give max(2,3)=3.
        int step = Math.Max(1, Math.Max((innerW + maxSamples - 1) / maxSamples, (innerH + maxSamples - 1) / maxSamples));
        // With step 3 in that example the grid holds 1000*667=667000 samples; checked makes an
        // overflow throw instead of wrapping, and this count later serves as the ink-ratio
        // denominator.
        int estSamples = checked(((innerH + step - 1) / step) * ((innerW + step - 1) / step));

        // Points are stored relative to the centre of the inner region, so every angle pivots
        // there and projections stay within symmetric bins.
        double cx = startX + innerW * 0.5;
        double cy = startY + innerH * 0.5;

        var pointsX = new List<float>(Math.Min(estSamples, MaxDimension));
        var pointsY = new List<float>(Math.Min(estSamples, MaxDimension));

        using (var rgb = image.CopyWithPixelFormat(ImagePixelFormat.RGB24))
        {
            using var imgData = rgb.Lock(LockMode.ReadOnly, out BitwiseImageData pixels);
            // Null is returned, not an exception, if the lock yields no pointer or fewer than
            // three bytes per pixel, because the offsets below assume at least three channels.
            if (pixels.safePtr == IntPtr.Zero || pixels.bytesPerPixel < 3) return null;

            int bpp = pixels.bytesPerPixel;
            long requiredRowBytes = (long)w * bpp;
            // Stride is compared by absolute value since a bottom-up buffer may report a negative
            // stride; channel offsets must fall inside one pixel.
            if (requiredRowBytes > int.MaxValue || Math.Abs((long)pixels.stride) < requiredRowBytes) return null;
            if (pixels.rOff < 0 || pixels.rOff >= bpp || pixels.gOff < 0 || pixels.gOff >= bpp || pixels.bOff < 0 || pixels.bOff >= bpp) return null;
            int rowBytes = (int)requiredRowBytes;
            byte[] rowBuffer = new byte[rowBytes];

            for (int y = startY; y < endY; y += step)
            {
                token.ThrowIfCancellationRequested();
                // invertY maps the logical row to the stored row; only rowBytes are copied, so
                // stride padding is never read.
                var ptr = new nint(pixels.safePtr.ToInt64() + (long)(pixels.invertY ? (h - 1 - y) : y) * pixels.stride);
                Marshal.Copy(ptr, rowBuffer, 0, rowBytes);
                float fy = (float)(y - cy);

                for (int x = startX; x < endX; x += step)
                {
                    int pxOffset = x * bpp;
                    int r = rowBuffer[pxOffset + pixels.rOff];
                    int g = rowBuffer[pxOffset + pixels.gOff];
                    int b = rowBuffer[pxOffset + pixels.bOff];
                    if (pixels.invertColorSpace) { r = 255 - r; g = 255 - g; b = 255 - b; }

                    // Integer luminance with weights summing to 1000, giving 0..255;
                    // invertColorSpace was undone first so dark always means ink.
                    int lum = (r * 299 + g * 587 + b * 114) / 1000;
                    if (lum < DarkLuminanceThreshold)
                    {
                        pointsX.Add((float)(x - cx));
                        pointsY.Add(fy);
                    }
                }
            }
        }

        int total = pointsX.Count;
        int denom = Math.Max(1, estSamples);
        double ratio = (double)total / denom;
        // Fewer than 100 points or under 0.2% of the grid means too little ink to measure; over
        // 45% means the page is mostly dark and lines would not stand out.
        if (total < 100 || ratio < 0.002 || ratio > 0.45) return null;

        float[] xs, ys;
        if (total > 40000)
        {
            // Long point lists are thinned evenly, e.g. total=100000 gives ptStep=3 and 33333
            // points, bounding the cost of each angle evaluation.
            int ptStep = (total + 39999) / 40000;
            int compacted = total / ptStep;
            xs = new float[compacted]; ys = new float[compacted];
            for (int i = 0, j = 0; i < total && j < compacted; i += ptStep, j++)
            {
                xs[j] = pointsX[i]; ys[j] = pointsY[i];
            }
        }
        else
        {
            xs = pointsX.ToArray(); ys = pointsY.ToArray();
        }

        int nPts = xs.Length;
        // Bins are as wide as the sampling step, so the histogram is no finer than the grid the
        // points came from.
        float binSize = Math.Max(1f, step);
        double diag = Math.Sqrt((double)innerW * innerW + (double)innerH * innerH) * 0.5;
        // Any point in the inner region projects within half its diagonal of the centre, so
        // halfBins plus five spare bins holds every projection.
        int halfBins = (int)Math.Ceiling(diag / binSize) + 5;
        int numBins = halfBins * 2 + 1;
        int[] bins = new int[numBins];

        // Projects every point onto an axis tilted by angleDeg, counts points per bin and returns
        // the sum of squared counts, which peaks when points pile into few bins, as text lines do
        // when aligned with the axis. It reuses the shared bins array, so calls must not overlap.
        double EvaluateScore(double angleDeg, bool isRow)
        {
            token.ThrowIfCancellationRequested();
            double rad = angleDeg * Math.PI / 180.0;
            double cosA = Math.Cos(rad);
            double sinA = Math.Sin(rad);
            Array.Clear(bins, 0, numBins);

            if (isRow)
            {
                for (int i = 0; i < nPts; i++)
                {
                    // For rows the projected value is the rotated vertical coordinate; the
                    // unsigned compare rejects both negative and too-large bin indices in one
                    // test.
                    int bin = (int)Math.Floor((xs[i] * sinA + ys[i] * cosA) / binSize) + halfBins;
                    if ((uint)bin < (uint)numBins) bins[bin]++;
                }
            }
            else
            {
                for (int i = 0; i < nPts; i++)
                {
                    // For columns the rotated horizontal coordinate is binned instead, catching
                    // vertical structure such as column edges.
                    int bin = (int)Math.Floor((xs[i] * cosA - ys[i] * sinA) / binSize) + halfBins;
                    if ((uint)bin < (uint)numBins) bins[bin]++;
                }
            }

            double score = 0;
            for (int b = 0; b < numBins; b++)
            {
                long val = bins[b];
                score += val * val;
            }
            return score;
        }

        // Best scores start at -1 so the first evaluation always wins; worst scores feed the
        // sharpness ratios below.
        double bestRowScore = -1; double worstRowScore = double.MaxValue; double bestRowAngle = 0;
        double bestColScore = -1; double worstColScore = double.MaxValue; double bestColAngle = 0;
        double scoreAtZeroRow = 0; double scoreAtZeroCol = 0;

        // This evaluates 29 angles from -7 to +7; 0.5 is exact in binary, so ang reaches exactly 0
        // for the zero-score capture, and the epsilon admits +7.
        for (double ang = -MaxAngle; ang <= MaxAngle + 0.000001; ang += 0.5)
        {
            double sRow = EvaluateScore(ang, true);
            double sCol = EvaluateScore(ang, false);

            if (sRow > bestRowScore)
            {
                bestRowScore = sRow;
                bestRowAngle = ang;
            }
            if (sRow < worstRowScore) worstRowScore = sRow;

            if (sCol > bestColScore)
            {
                bestColScore = sCol;
                bestColAngle = ang;
            }
            if (sCol < worstColScore) worstColScore = sCol;

            if (Math.Abs(ang) < 0.0001)
            {
                scoreAtZeroRow = sRow;
                scoreAtZeroCol = sCol;
            }
        }

        // Sharpness is the best-to-worst gain relative to the worst score, with the divisor
        // floored at 1; the axis whose profile varies more with angle is chosen, and ties go to
        // rows.
        double rowSharpness = (bestRowScore - worstRowScore) / Math.Max(1.0, worstRowScore);
        double colSharpness = (bestColScore - worstColScore) / Math.Max(1.0, worstColScore);
        bool useRows = rowSharpness >= colSharpness;

        double selectedCoarse = useRows ? bestRowAngle : bestColAngle;
        double selectedScoreAtZero = useRows ? scoreAtZeroRow : scoreAtZeroCol;
        double selectedWorstScore = useRows ? worstRowScore : worstColScore;

        // The fine pass scans ±0.5° around the coarse winner in 0.05° steps, about 21 evaluations,
        // clamped to the search range.
        double fineMin = Math.Max(-MaxAngle, selectedCoarse - 0.5);
        double fineMax = Math.Min(MaxAngle, selectedCoarse + 0.5);
        double bestFineScore = -1;
        double bestFineAngle = selectedCoarse;

        for (double ang = fineMin; ang <= fineMax + 0.000001; ang += 0.05)
        {
            double s = EvaluateScore(ang, useRows);
            if (s > bestFineScore)
            {
                bestFineScore = s;
                bestFineAngle = ang;
            }
        }

        // A maximum within 0.15° of the range limit cannot be told from one lying outside it, so
        // it is rejected along with angles inside the dead zone.
        if (Math.Abs(bestFineAngle) >= MaxAngle - 0.15) return null;
        if (Math.Abs(bestFineAngle) < MinAngleDetection) return null;

        // Example: worst=1000 and best=1030 give 0.03, below 0.04, so null; the best score must
        // also beat the zero-angle score by at least 1.5%.
        double aggressiveness = (bestFineScore - selectedWorstScore) / Math.Max(1.0, selectedWorstScore);
        if (aggressiveness < 0.04) return null;

        double zeroEvidence = (bestFineScore - selectedScoreAtZero) / Math.Max(1.0, selectedScoreAtZero);
        if (zeroEvidence < 0.015) return null;

        return Math.Round(bestFineAngle, 2);
    }

    /// <summary>
    /// Поворачивает изображение без обрезки с сохранением DPI исходника.
    /// Целевой формат — RGB (3 байта на пиксель). Холст расширяется белыми полями, строки исходника копируются в его центр.
    /// </summary>
    public static IMemoryImage RotateWithoutCropping(IMemoryImage image, double correctionAngle, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        // Unlike FindCorrectionAngle, this method throws on bad input instead of returning null.
        if (image == null) throw new ArgumentNullException(nameof(image));
        if (double.IsNaN(correctionAngle) || double.IsInfinity(correctionAngle) || Math.Abs(correctionAngle) > MaxAngle)
            throw new ArgumentOutOfRangeException(nameof(correctionAngle), $"Angle must be finite and within [-{MaxAngle}, {MaxAngle}] degrees.");

        int srcW = image.Width;
        int srcH = image.Height;
        if (srcW < 1 || srcH < 1 || srcW > MaxDimension || srcH > MaxDimension || (long)srcW * srcH > MaxPixels)
            throw new ArgumentException("Image dimensions are invalid or exceed bounds.", nameof(image));

        // A near-zero angle still yields a separate clone, so the caller owns and disposes the
        // result on every successful path.
        if (Math.Abs(correctionAngle) < 0.0001) return image.Clone();

        double theta = Math.Abs(correctionAngle) * Math.PI / 180.0;
        double cos = Math.Cos(theta);
        double sin = Math.Sin(theta);

        // The canvas is the bounding box of the rotated page plus 2 pixels, e.g. 1000×1000 at 5°
        // gives ceil(996.2+87.2)+2=1086 per side; the absolute angle is used because both signs
        // need the same box.
        int padW = checked((int)Math.Ceiling(srcW * cos + srcH * sin) + 2);
        int padH = checked((int)Math.Ceiling(srcW * sin + srcH * cos) + 2);

        if (padW > MaxDimension || padH > MaxDimension || (long)padW * padH > MaxPixels)
            throw new InvalidOperationException("Padded dimensions exceed bounds.");

        float origHr = image.HorizontalResolution;
        float origVr = image.VerticalResolution;

        // Centring offsets, e.g. (1086-1000)/2=43 white pixels on the left and top.
        int offsetX = (padW - srcW) / 2;
        int offsetY = (padH - srcH) / 2;

        // Each image is held here until ownership moves, so the outer catch can dispose whatever
        // is still owned.
        IMemoryImage intermediate = null;
        IMemoryImage rotated = null;

        try
        {
            intermediate = image.ImageContext.Create(padW, padH, ImagePixelFormat.RGB24);
            intermediate.SetResolution(origHr, origVr);

            using (var srcRgb = image.CopyWithPixelFormat(ImagePixelFormat.RGB24))
            {
                using var srcData = srcRgb.Lock(LockMode.ReadOnly, out BitwiseImageData sData);
                using var dstData = intermediate.Lock(LockMode.ReadWrite, out BitwiseImageData dData);

                // Both helpers map a logical row to a buffer address, honouring invertY for their
                // own image height.
                nint GetSrcRowPtr(int viewRow)
                {
                    int bufRow = sData.invertY ? (srcH - 1 - viewRow) : viewRow;
                    return new nint(sData.safePtr.ToInt64() + (long)bufRow * sData.stride);
                }

                nint GetDstRowPtr(int viewRow)
                {
                    int bufRow = dData.invertY ? (padH - 1 - viewRow) : viewRow;
                    return new nint(dData.safePtr.ToInt64() + (long)bufRow * dData.stride);
                }

                if (sData.safePtr == IntPtr.Zero || dData.safePtr == IntPtr.Zero || sData.bytesPerPixel < 3 || dData.bytesPerPixel < 3)
                    throw new InvalidOperationException("Failed to lock pixel buffers.");

                int sBpp = sData.bytesPerPixel;
                int dBpp = dData.bytesPerPixel;
                int srcLinearBytes = checked(srcW * sBpp);
                int dstLinearBytes = checked(padW * dBpp);

                if (Math.Abs((long)sData.stride) < srcLinearBytes || Math.Abs((long)dData.stride) < dstLinearBytes ||
                    sData.rOff < 0 || sData.rOff >= sBpp || sData.gOff < 0 || sData.gOff >= sBpp || sData.bOff < 0 || sData.bOff >= sBpp ||
                    dData.rOff < 0 || dData.rOff >= dBpp || dData.gOff < 0 || dData.gOff >= dBpp || dData.bOff < 0 || dData.bOff >= dBpp)
                    throw new InvalidOperationException("Invalid pixel buffer layout.");

                byte[] srcRowBuffer = new byte[srcLinearBytes];
                byte[] dstRowBuffer = new byte[dstLinearBytes];
                byte[] whiteRowBuffer = new byte[dstLinearBytes];
                // White is 0 when the destination stores inverted values, otherwise 255.
                byte whiteByte = dData.invertColorSpace ? (byte)0 : (byte)255;
                Array.Fill(whiteRowBuffer, whiteByte);

                for (int y = 0; y < padH; y++)
                {
                    token.ThrowIfCancellationRequested();
                    IntPtr dstRowPtr = GetDstRowPtr(y);

                    // Rows above or below the centred source band are filled from the white
                    // template in one copy.
                    bool isBlankRow = y < offsetY || y >= offsetY + srcH;
                    if (isBlankRow)
                    {
                        // Полностью чистая строка — белый шаблон копируется как есть без перебора пикселей
                        Marshal.Copy(whiteRowBuffer, 0, dstRowPtr, dstLinearBytes);
                        continue;
                    }

                    int sy = y - offsetY;

                    // Быстрая отливка линейной строки исходника в ОЗУ с игнорированием паддинга выравнивания
                    Marshal.Copy(GetSrcRowPtr(sy), srcRowBuffer, 0, srcLinearBytes);

                    // Each source row starts from a white row, so the left and right margins stay
                    // white.
                    Array.Copy(whiteRowBuffer, dstRowBuffer, dstLinearBytes);

                    for (int sx = 0; sx < srcW; sx++)
                    {
                        int srcPxOff = sx * sBpp;
                        int rVal = srcRowBuffer[srcPxOff + sData.rOff];
                        int gVal = srcRowBuffer[srcPxOff + sData.gOff];
                        int bVal = srcRowBuffer[srcPxOff + sData.bOff];

                        // The first flip converts source values to normal form, the second
                        // converts them to the destination's convention; when both are inverted,
                        // the value is unchanged.
                        if (sData.invertColorSpace) { rVal = 255 - rVal; gVal = 255 - gVal; bVal = 255 - bVal; }
                        if (dData.invertColorSpace) { rVal = 255 - rVal; gVal = 255 - gVal; bVal = 255 - bVal; }

                        int dstPxOff = (offsetX + sx) * dBpp;
                        dstRowBuffer[dstPxOff + dData.rOff] = (byte)rVal;
                        dstRowBuffer[dstPxOff + dData.gOff] = (byte)gVal;
                        dstRowBuffer[dstPxOff + dData.bOff] = (byte)bVal;
                    }

                    Marshal.Copy(dstRowBuffer, 0, dstRowPtr, dstLinearBytes);
                }
            }

            token.ThrowIfCancellationRequested();

            // The signed angle is passed to the transform; the canvas padding already allows for
            // either direction.
            var rotTransform = new RotationTransform(correctionAngle);
            var tempIntermediate = intermediate;
            // Clearing intermediate before the transform keeps the outer catch from disposing it
            // twice, since the inner code now owns it.
            intermediate = null;
            try
            {
                rotated = image.ImageContext.PerformTransform(tempIntermediate, rotTransform);
                // If the transform returns the same instance, it is the result and must not be
                // disposed.
                if (!ReferenceEquals(rotated, tempIntermediate)) tempIntermediate.Dispose();
            }
            catch { tempIntermediate.Dispose(); throw; }

            // The source DPI is reapplied to the transform's output so the returned image carries
            // it.
            rotated.SetResolution(origHr, origVr);

            token.ThrowIfCancellationRequested();

            var result = rotated;
            // Clearing rotated hands ownership to the caller.
            rotated = null;
            return result;
        }
        catch
        {
            rotated?.Dispose();
            intermediate?.Dispose();
            throw;
        }
    }
}
