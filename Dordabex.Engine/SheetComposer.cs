/*
 * Composes two images onto one white A4 page raster at a chosen DPI, placed side by side or
 * stacked and centred on the page. Compose validates the arguments, converts each source's pixel
 * size and own DPI into millimetres, and checks the pair against the area inside the margins. If
 * they do not fit, it either throws or shrinks both images and the gap by one common factor. It
 * then converts both sources to RGB24 and locks them, paints a new page white with FillWhite, and
 * draws each source in turn with DrawImage using bilinear sampling. DrawImage pulls source rows
 * through a small two-row cache, SourceRowReader, and writes the page row by row through unmanaged
 * pointers.
 */
using System.Runtime.InteropServices;
using NAPS2.Images;

namespace Dordabex.Engine;

/// <summary>
/// Composes two images onto an A4 sheet at a deterministic raster DPI.
/// </summary>
public static class SheetComposer
{
    /// <summary>
    /// A4 page size in millimetres; every layout value below is in millimetres until DrawImage
    /// turns it into pixels.
    /// </summary>
    private const double PageWidthMm = 210.0;
    private const double PageHeightMm = 297.0;
    private const double MmPerInch = 25.4;

    /// <summary>
    /// Pixel limits shared by the source checks and the output page check.
    /// </summary>
    private const int MinDimension = 16;
    private const int MaxDimension = 65536;
    private const long MaxPixels = 128L * 1024L * 1024L;
    /// <summary>
    /// Byte budget for the page plus both sources, counted at four bytes per pixel in Compose.
    /// </summary>
    private const long MaxDecodedBufferBudget = 128L * 1024L * 1024L;
    /// <summary>
    /// Output DPI range; at 100 the page is 827x1169 pixels and at 300 it is 2480x3508.
    /// </summary>
    private const int MinDpi = 100;
    private const int MaxDpi = 300;

    /// <summary>
    /// Returns a new page image that the caller owns and must dispose; the inputs are only read.
    /// Images keep their physical size (1:1) unless reduceToFit allows shrinking.
    /// </summary>
    public static IMemoryImage Compose(
        IMemoryImage first,
        IMemoryImage second,
        int dpi = 200,
        double marginMm = 10.0,
        double gapMm = 10.0,
        bool horizontal = false,
        bool reduceToFit = false,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        if (first is null) throw new ArgumentNullException(nameof(first));
        if (second is null) throw new ArgumentNullException(nameof(second));

        // Each limit check runs before any pixel work, so bad input fails without allocating.
        if (dpi < MinDpi || dpi > MaxDpi)
            throw new ArgumentOutOfRangeException(nameof(dpi), $"Значение DPI должно быть в диапазоне от {MinDpi} до {MaxDpi}.");
        // Margins apply to all four sides, so the upper limit of 105 is half the page width.
        if (double.IsNaN(marginMm) || double.IsInfinity(marginMm) || marginMm < 0 || marginMm > PageWidthMm / 2)
            throw new ArgumentOutOfRangeException(nameof(marginMm), "Поля должны быть конечным неотрицательным числом в допустимых пределах.");
        if (double.IsNaN(gapMm) || double.IsInfinity(gapMm) || gapMm < 0 || gapMm > PageHeightMm)
            throw new ArgumentOutOfRangeException(nameof(gapMm), "Промежуток должен быть конечным неотрицательным числом в допустимых пределах.");

        // A source's DPI must be positive and finite, because its millimetre size below is divided
        // by it.
        ValidateSourceDimensionsAndDpi(first, nameof(first));
        ValidateSourceDimensionsAndDpi(second, nameof(second));

        // At 200 DPI: 210 / 25.4 * 200 = 1653.54, which rounds to 1654; the height 2338.58 rounds
        // to 2339.
        int destW = (int)Math.Round(PageWidthMm / MmPerInch * dpi);
        int destH = (int)Math.Round(PageHeightMm / MmPerInch * dpi);

        if (destW < MinDimension || destH < MinDimension ||
            destW > MaxDimension || destH > MaxDimension ||
            (long)destW * destH > MaxPixels)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi), "Размеры выходной страницы превышают допустимые пределы.");
        }

        // Physical size from the source's own DPI; 2480 pixels at 300 DPI give 2480 / 300 * 25.4 =
        // 209.97 mm.
        double firstRenderWMm = (double)first.Width / first.HorizontalResolution * MmPerInch;
        double firstRenderHMm = (double)first.Height / first.VerticalResolution * MmPerInch;

        double secondRenderWMm = (double)second.Width / second.HorizontalResolution * MmPerInch;
        double secondRenderHMm = (double)second.Height / second.VerticalResolution * MmPerInch;

        double availableWidthMm = PageWidthMm - (2 * marginMm);
        double availableHeightMm = PageHeightMm - (2 * marginMm);

        // With the margin capped at 105, the width can reach zero only when the margin is exactly
        // 105; the height always stays positive.
        if (availableWidthMm <= 0 || availableHeightMm <= 0)
            throw new InvalidOperationException("Заданные поля не оставляют места на странице А4. Рекомендуется уменьшить поля, кадрировать изображения, изменить ориентацию или разместить их на отдельных страницах.");

        // Side by side, the widths and the gap add up and the taller image sets the height;
        // stacked, the heights and the gap add up instead.
        double totalContentWidthMm = horizontal
            ? firstRenderWMm + gapMm + secondRenderWMm
            : Math.Max(firstRenderWMm, secondRenderWMm);

        double totalContentHeightMm = horizontal
            ? Math.Max(firstRenderHMm, secondRenderHMm)
            : firstRenderHMm + gapMm + secondRenderHMm;

        // The small tolerance lets content that matches the available area to within
        // floating-point error count as fitting.
        const double epsilon = 0.0001;
        bool fits = totalContentWidthMm <= availableWidthMm + epsilon && totalContentHeightMm <= availableHeightMm + epsilon;

        if (!fits && !reduceToFit)
        {
            throw new InvalidOperationException("Изображения не помещаются на страницу формата А4 с заданными полями в масштабе 1:1. Рекомендуется выполнить кадрирование, изменить ориентацию, разместить изображения на отдельных страницах или разрешить масштабирование.");
        }

        double scale = 1.0;
        if (!fits)
        {
            // One factor for both axes keeps the aspect ratio. Example: stacked 200x150 mm images
            // with margin 10 and gap 10 give 190/200 = 0.95 and 277/310 = 0.894, so the scale is
            // 0.894.
            double scaleW = availableWidthMm / totalContentWidthMm;
            double scaleH = availableHeightMm / totalContentHeightMm;
            scale = Math.Min(scaleW, scaleH);
            if (scale > 1.0) scale = 1.0;
        }

        double firstRenderWMmEffective = firstRenderWMm * scale;
        double firstRenderHMmEffective = firstRenderHMm * scale;
        double secondRenderWMmEffective = secondRenderWMm * scale;
        double secondRenderHMmEffective = secondRenderHMm * scale;
        // The gap shrinks with the images, so the layout keeps its proportions.
        double gapMmEffective = gapMm * scale;

        double totalContentWidthMmEffective = horizontal
            ? firstRenderWMmEffective + gapMmEffective + secondRenderWMmEffective
            : Math.Max(firstRenderWMmEffective, secondRenderWMmEffective);

        double totalContentHeightMmEffective = horizontal
            ? Math.Max(firstRenderHMmEffective, secondRenderHMmEffective)
            : firstRenderHMmEffective + gapMmEffective + secondRenderHMmEffective;

        // Content is centred on the whole page; the margins are equal on both sides, so content
        // that fits the available area stays inside them.
        double destXOffsetMm = (PageWidthMm - totalContentWidthMmEffective) / 2.0;
        double destYOffsetMm = (PageHeightMm - totalContentHeightMmEffective) / 2.0;

        double firstDestXMm, firstDestYMm;
        double secondDestXMm, secondDestYMm;

        // Along the other axis, the smaller image is centred within the content box.
        if (horizontal)
        {
            firstDestXMm = destXOffsetMm;
            firstDestYMm = destYOffsetMm + (totalContentHeightMmEffective - firstRenderHMmEffective) / 2.0;

            secondDestXMm = destXOffsetMm + firstRenderWMmEffective + gapMmEffective;
            secondDestYMm = destYOffsetMm + (totalContentHeightMmEffective - secondRenderHMmEffective) / 2.0;
        }
        else
        {
            firstDestXMm = destXOffsetMm + (totalContentWidthMmEffective - firstRenderWMmEffective) / 2.0;
            firstDestYMm = destYOffsetMm;

            secondDestXMm = destXOffsetMm + (totalContentWidthMmEffective - secondRenderWMmEffective) / 2.0;
            secondDestYMm = destYOffsetMm + firstRenderHMmEffective + gapMmEffective;
        }

        // The memory check runs before the RGB24 copies and the page are allocated. At 300 DPI the
        // page takes 8,699,840 of the 33,554,432 pixels the budget allows.
        long totalSourcePixels = (long)first.Width * first.Height + (long)second.Width * second.Height;
        long totalEffectiveBufferPixels = (long)destW * destH + totalSourcePixels;
        if (totalEffectiveBufferPixels * 4L > MaxDecodedBufferBudget)
        {
            throw new InvalidOperationException("Превышен лимит памяти буфера декодирования (128 МБ). Рекомендуется уменьшить разрешение (DPI) или геометрические размеры исходных изображений.");
        }

        // Copies in RGB24 give both sources the same pixel format. The using declarations keep
        // them locked until Compose returns, after drawing has finished.
        using var firstNormalized = first.CopyWithPixelFormat(ImagePixelFormat.RGB24);
        using var firstState = firstNormalized.Lock(LockMode.ReadOnly, out var firstData);
        ValidateBufferLayout(firstData, first.Width, nameof(first));

        using var secondNormalized = second.CopyWithPixelFormat(ImagePixelFormat.RGB24);
        using var secondState = secondNormalized.Lock(LockMode.ReadOnly, out var secondData);
        ValidateBufferLayout(secondData, second.Width, nameof(second));

        // dest stays non-null until the hand-off below, so any exception, including a cancellation
        // raised while drawing, makes the finally block dispose the partly built page.
        IMemoryImage? dest = null;
        try
        {
            dest = first.ImageContext.Create(destW, destH, ImagePixelFormat.RGB24);
            // The page is tagged with the output DPI so its pixel size maps back to A4 in
            // millimetres.
            dest.SetResolution(dpi, dpi);

            using (var destState = dest.Lock(LockMode.ReadWrite, out var destData))
            {
                ValidateBufferLayout(destData, destW, "destination");

                // The same value serves both axes because the page uses one DPI for both; at 200
                // DPI it is 0.127 mm.
                double destMmPerPixelX = MmPerInch / dpi;

                // The page is filled white before drawing, because DrawImage writes only pixels
                // whose centres fall inside an image rectangle.
                FillWhite(destData, destW, destH, token);

                DrawImage(destData, destW, destH, destMmPerPixelX, firstData, first.Width, first.Height,
                    firstDestXMm, firstDestYMm, firstRenderWMmEffective, firstRenderHMmEffective, token);

                // The second image is drawn after the first, so where the rectangles overlap (a
                // zero gap at a shared edge), the second one's pixels win.
                DrawImage(destData, destW, destH, destMmPerPixelX, secondData, second.Width, second.Height,
                    secondDestXMm, secondDestYMm, secondRenderWMmEffective, secondRenderHMmEffective, token);
            }

            token.ThrowIfCancellationRequested();

            // Clearing dest before returning stops the finally block from disposing the image
            // handed to the caller.
            var res = dest;
            dest = null;
            return res;
        }
        finally
        {
            dest?.Dispose();
        }
    }

    /// <summary>
    /// Builds one white row once and copies it into every row of the page, checking for
    /// cancellation between rows.
    /// </summary>
    private static void FillWhite(BitwiseImageData dstData, int dstW, int dstH, CancellationToken token)
    {
        int bytesPerPixel = dstData.bytesPerPixel;
        int rowBytes = dstW * bytesPerPixel;
        byte[] rowBuf = new byte[rowBytes];

        // When the buffer stores inverted colour values, white is stored as 0.
        byte targetNative = dstData.invertColorSpace ? (byte)0 : (byte)255;

        for (int x = 0; x < dstW; x++)
        {
            int pixelOff = x * bytesPerPixel;
            rowBuf[pixelOff + dstData.rOff] = targetNative;
            rowBuf[pixelOff + dstData.gOff] = targetNative;
            rowBuf[pixelOff + dstData.bOff] = targetNative;

            // Any byte beyond the three colour channels, such as padding or alpha, is set to 255.
            for (int c = 0; c < bytesPerPixel; c++)
            {
                if (c != dstData.rOff && c != dstData.gOff && c != dstData.bOff)
                {
                    rowBuf[pixelOff + c] = 255;
                }
            }
        }

        for (int dy = 0; dy < dstH; dy++)
        {
            token.ThrowIfCancellationRequested();
            // Buffers stored bottom-up are addressed by flipping the row index; DrawImage and
            // SourceRowReader use the same mapping.
            int destRow = dstData.invertY ? (dstH - 1 - dy) : dy;
            IntPtr rowPtr = new(dstData.safePtr.ToInt64() + (long)destRow * dstData.stride);
            Marshal.Copy(rowBuf, 0, rowPtr, rowBytes);
        }
    }

    /// <summary>
    /// Resamples a source into the millimetre rectangle at (destXMm, destYMm) with bilinear
    /// filtering, one page row at a time. Pixels already on the page outside the rectangle are left
    /// as they are.
    /// </summary>
    private static void DrawImage(
        BitwiseImageData dstData, int dstW, int dstH, double mmPerPixel,
        BitwiseImageData srcData, int srcW, int srcH,
        double destXMm, double destYMm, double renderWMm, double renderHMm,
        CancellationToken token)
    {
        var srcReader = new SourceRowReader(
            srcData.safePtr, srcData.stride, srcData.invertY, srcH, srcW * srcData.bytesPerPixel);

        int dstBpp = dstData.bytesPerPixel;
        int dstRowBytes = dstW * dstBpp;
        byte[] dstRowBuf = new byte[dstRowBytes];

        // The pixel range is widened with floor and ceiling so that no edge pixel is missed, then
        // clipped to the page; the centre test inside the loops decides the exact coverage.
        int dyStart = Math.Max(0, (int)Math.Floor(destYMm / mmPerPixel));
        int dyEnd = Math.Min(dstH - 1, (int)Math.Ceiling((destYMm + renderHMm) / mmPerPixel));
        int dxStart = Math.Max(0, (int)Math.Floor(destXMm / mmPerPixel));
        int dxEnd = Math.Min(dstW - 1, (int)Math.Ceiling((destXMm + renderWMm) / mmPerPixel));

        for (int dy = dyStart; dy <= dyEnd; dy++)
        {
            token.ThrowIfCancellationRequested();

            // Each page pixel is sampled at its centre; a pixel whose centre lies outside the
            // rectangle is skipped and keeps the white or earlier content.
            double physY = (dy + 0.5) * mmPerPixel;
            if (physY < destYMm || physY >= destYMm + renderHMm) continue;

            // The minus 0.5 lines up pixel centres. Example: a 100-row source drawn over 10 mm,
            // sampled 2.5 mm down, gives 2.5 / 10 * 100 - 0.5 = 24.5, which blends rows 24 and 25
            // at weight 0.5 each.
            double srcPhysY = (physY - destYMm) / renderHMm * srcH - 0.5;
            int sy0 = (int)Math.Floor(srcPhysY);
            int sy1 = sy0 + 1;
            float wy1 = (float)(srcPhysY - sy0);

            // Clamping at the edges repeats the border row, so the first and last rows never read
            // outside the source.
            int sy0c = Math.Clamp(sy0, 0, srcH - 1);
            int sy1c = Math.Clamp(sy1, 0, srcH - 1);

            // The returned arrays are the reader's own buffers and stay valid only until its next
            // LoadRows call.
            srcReader.LoadRows(sy0c, sy1c, out byte[] r0, out byte[] r1);

            int destRow = dstData.invertY ? (dstH - 1 - dy) : dy;
            IntPtr dstRowPtr = new(dstData.safePtr.ToInt64() + (long)destRow * dstData.stride);
            // The page row is read first so that channels and pixels this pass does not write
            // survive the row copy back.
            Marshal.Copy(dstRowPtr, dstRowBuf, 0, dstRowBytes);

            for (int dx = dxStart; dx <= dxEnd; dx++)
            {
                double physX = (dx + 0.5) * mmPerPixel;
                if (physX < destXMm || physX >= destXMm + renderWMm) continue;

                double srcPhysX = (physX - destXMm) / renderWMm * srcW - 0.5;
                int sx0 = (int)Math.Floor(srcPhysX);
                int sx1 = sx0 + 1;
                float wx1 = (float)(srcPhysX - sx0);

                int sx0c = Math.Clamp(sx0, 0, srcW - 1);
                int sx1c = Math.Clamp(sx1, 0, srcW - 1);

                // The four weights sum to 1, so a uniform area keeps its value; r0 holds the upper
                // row and r1 the lower.
                float w00 = (1f - wx1) * (1f - wy1);
                float w10 = wx1 * (1f - wy1);
                float w01 = (1f - wx1) * wy1;
                float w11 = wx1 * wy1;

                int bpp = srcData.bytesPerPixel;
                int off00 = sx0c * bpp;
                int off10 = sx1c * bpp;

                byte r00 = r0[off00 + srcData.rOff];
                byte g00 = r0[off00 + srcData.gOff];
                byte b00 = r0[off00 + srcData.bOff];
                byte r10 = r0[off10 + srcData.rOff];
                byte g10 = r0[off10 + srcData.gOff];
                byte b10 = r0[off10 + srcData.bOff];

                byte r01 = r1[off00 + srcData.rOff];
                byte g01 = r1[off00 + srcData.gOff];
                byte b01 = r1[off00 + srcData.bOff];
                byte r11 = r1[off10 + srcData.rOff];
                byte g11 = r1[off10 + srcData.gOff];
                byte b11 = r1[off10 + srcData.bOff];

                // Inverted source values are turned into plain RGB before blending, so the
                // arithmetic runs on true colours.
                if (srcData.invertColorSpace)
                {
                    r00 = (byte)(255 - r00); g00 = (byte)(255 - g00); b00 = (byte)(255 - b00);
                    r10 = (byte)(255 - r10); g10 = (byte)(255 - g10); b10 = (byte)(255 - b10);
                    r01 = (byte)(255 - r01); g01 = (byte)(255 - g01); b01 = (byte)(255 - b01);
                    r11 = (byte)(255 - r11); g11 = (byte)(255 - g11); b11 = (byte)(255 - b11);
                }

                float r = w00 * r00 + w10 * r10 + w01 * r01 + w11 * r11;
                float g = w00 * g00 + w10 * g10 + w01 * g01 + w11 * g11;
                float b = w00 * b00 + w10 * b10 + w01 * b01 + w11 * b11;

                // Rounding and clamping keep float drift from wrapping past 0 or 255 when cast to
                // byte.
                byte outR = (byte)Math.Clamp((int)Math.Round(r), 0, 255);
                byte outG = (byte)Math.Clamp((int)Math.Round(g), 0, 255);
                byte outB = (byte)Math.Clamp((int)Math.Round(b), 0, 255);

                // Converts back to the page buffer's own colour encoding.
                if (dstData.invertColorSpace)
                {
                    outR = (byte)(255 - outR);
                    outG = (byte)(255 - outG);
                    outB = (byte)(255 - outB);
                }

                int dstOff = dx * dstBpp;
                dstRowBuf[dstOff + dstData.rOff] = outR;
                dstRowBuf[dstOff + dstData.gOff] = outG;
                dstRowBuf[dstOff + dstData.bOff] = outB;
            }

            // The whole row goes back in one copy, including pixels outside the rectangle,
            // unchanged from the read above.
            Marshal.Copy(dstRowBuf, 0, dstRowPtr, dstRowBytes);
        }
    }

    /// <summary>
    /// Checks the same pixel limits as the output page and requires a finite, positive DPI on both
    /// axes; no default DPI is assumed.
    /// </summary>
    private static void ValidateSourceDimensionsAndDpi(IMemoryImage image, string name)
    {
        int width = image.Width;
        int height = image.Height;

        if (width < MinDimension || height < MinDimension ||
            width > MaxDimension || height > MaxDimension ||
            (long)width * height > MaxPixels)
        {
            throw new ArgumentException($"Размеры изображения '{name}' ({width}x{height}) выходят за допустимые пределы [{MinDimension}..{MaxDimension}] или превышают 128 Мпикс.", name);
        }

        float hRes = image.HorizontalResolution;
        float vRes = image.VerticalResolution;

        if (float.IsNaN(hRes) || float.IsInfinity(hRes) || hRes <= 0 ||
            float.IsNaN(vRes) || float.IsInfinity(vRes) || vRes <= 0)
        {
            throw new ArgumentException($"Изображение '{name}' должно иметь корректные положительные значения DPI (получено {hRes}x{vRes}). Использование значений по умолчанию запрещено.", name);
        }
    }

    /// <summary>
    /// Checks a locked buffer before any raw pointer access: a non-null pointer, at least three
    /// bytes per pixel, a stride (by absolute value) that holds a full row, and channel offsets
    /// that fall inside one pixel.
    /// </summary>
    private static void ValidateBufferLayout(BitwiseImageData data, int width, string name)
    {
        if (data.safePtr == IntPtr.Zero || data.bytesPerPixel < 3)
        {
            throw new InvalidOperationException($"Недопустимый указатель буфера или количество байт на пиксель для '{name}'.");
        }

        int bytesPerPixel = data.bytesPerPixel;
        long rowBytesLong = (long)width * bytesPerPixel;
        if (rowBytesLong > int.MaxValue || Math.Abs((long)data.stride) < rowBytesLong ||
            data.rOff < 0 || data.rOff >= bytesPerPixel ||
            data.gOff < 0 || data.gOff >= bytesPerPixel ||
            data.bOff < 0 || data.bOff >= bytesPerPixel)
        {
            throw new InvalidOperationException($"Недопустимый шаг строки или смещения цветовых каналов для '{name}'.");
        }
    }

    /// <summary>
    /// Caches the last two source rows read. Neighbouring page rows map to the same or adjacent
    /// source rows, so most calls reuse an earlier copy instead of copying again.
    /// </summary>
    private sealed class SourceRowReader
    {
        private readonly IntPtr _safePtr;
        private readonly int _stride;
        private readonly bool _invertY;
        private readonly int _height;
        private readonly int _rowBytes;

        private readonly byte[] _buf0;
        private readonly byte[] _buf1;

        /// <summary>
        /// -1 marks an empty slot, because valid row indices start at 0.
        /// </summary>
        private int _cachedY0 = -1;
        private int _cachedY1 = -1;

        public SourceRowReader(IntPtr safePtr, int stride, bool invertY, int height, int rowBytes)
        {
            _safePtr = safePtr;
            _stride = stride;
            _invertY = invertY;
            _height = height;
            _rowBytes = rowBytes;
            _buf0 = new byte[rowBytes];
            _buf1 = new byte[rowBytes];
        }

        /// <summary>
        /// Applies the same bottom-up flip as the page buffer, taking y as a logical top-down row.
        /// </summary>
        private IntPtr GetRowPtr(int y)
        {
            int physRow = _invertY ? (_height - 1 - y) : y;
            return new IntPtr(_safePtr.ToInt64() + (long)physRow * _stride);
        }

        public void LoadRows(int y0, int y1, out byte[] r0, out byte[] r1)
        {
            // When clamping makes both rows the same (at the top or bottom edge), one buffer is
            // returned for both outputs.
            if (y0 == y1)
            {
                if (_cachedY0 == y0)
                {
                    r0 = _buf0;
                    r1 = _buf0;
                    return;
                }
                if (_cachedY1 == y0)
                {
                    r0 = _buf1;
                    r1 = _buf1;
                    return;
                }

                Marshal.Copy(GetRowPtr(y0), _buf0, 0, _rowBytes);
                _cachedY0 = y0;

                r0 = _buf0;
                r1 = _buf0;
                return;
            }

            // y0 goes into whichever slot is not holding y1, so loading it never evicts the other
            // row needed.
            if (_cachedY0 != y0 && _cachedY1 != y0)
            {
                if (_cachedY1 == y1)
                {
                    Marshal.Copy(GetRowPtr(y0), _buf0, 0, _rowBytes);
                    _cachedY0 = y0;
                }
                else
                {
                    Marshal.Copy(GetRowPtr(y0), _buf1, 0, _rowBytes);
                    _cachedY1 = y0;
                }
            }

            // y1 goes into the slot that is not holding y0. Example: after rows 3 and 4, a request
            // for 4 and 5 keeps 4 and loads only 5, into the slot that held 3.
            if (_cachedY0 != y1 && _cachedY1 != y1)
            {
                if (_cachedY0 == y0)
                {
                    Marshal.Copy(GetRowPtr(y1), _buf1, 0, _rowBytes);
                    _cachedY1 = y1;
                }
                else
                {
                    Marshal.Copy(GetRowPtr(y1), _buf0, 0, _rowBytes);
                    _cachedY0 = y1;
                }
            }

            // The slots are matched by cached index rather than by position, because y0 may sit in
            // either buffer.
            r0 = _cachedY0 == y0 ? _buf0 : _buf1;
            r1 = _cachedY0 == y1 ? _buf0 : _buf1;
        }
    }
}
