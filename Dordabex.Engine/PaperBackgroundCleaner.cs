/*
 * Lightens a uniform paper background in a scanned page toward white while leaving ink and
 * coloured pixels alone. A first pass splits the page into 64-pixel tiles and samples each
 * sparsely. It marks a tile confident when most samples are bright, near-grey and tightly
 * clustered, and keeps their per-channel medians as the local paper colour. If too few tiles are
 * confident, or every confident tile is already white, nothing is produced. A second pass copies
 * every pixel to a new RGB image. It lifts near-grey pixels inside confident tiles by an amount
 * taken from a bilinear blend of neighbouring tile colours and strength.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NAPS2.Images;

namespace Dordabex.Engine;

public static class PaperBackgroundCleaner
{
    private const int MinDimension = 16;
    private const int MaxDimension = 65536;
    private const long MaxPixels = 134217728L;
    /// <summary>
    /// Tile edge in pixels; tile centres sit at tx*64+32, which the interpolation below depends on.
    /// </summary>
    private const int TileSize = 64;
    private const int CandidateMinLuminance = 170;
    private const int CandidateMaxChromaSpread = 30;
    private const float RequiredMajorityCoverage = 0.6f;
    private const float MaxTileMad = 10f;
    private const int MaxTileMedianSpread = 25;
    private const int DarkPixelThreshold = 120;
    private const int NeutralChromaThreshold = 8;
    /// <summary>
    /// Pixels whose channel spread is at or above the saturated threshold count as coloured and are
    /// never altered.
    /// </summary>
    private const int SaturatedChromaThreshold = 9;

    /// <summary>
    /// Per-tile paper estimate: per-channel medians and median luminance, meaningful only when
    /// IsConfident is true.
    /// </summary>
    private readonly struct TileInfo
    {
        public readonly bool IsConfident;
        public readonly float R, G, B, Y;
        public TileInfo(bool isConfident, float r, float g, float b, float y)
        {
            IsConfident = isConfident; R = r; G = g; B = b; Y = y;
        }
        public static readonly TileInfo NotConfident = new(false, 0f, 0f, 0f, 0f);
    }

    /// <summary>
    /// All fields are 0..255 values kept as bytes so that a full tile's 256 samples stay compact.
    /// </summary>
    private readonly struct TilePixelSample
    {
        public readonly byte R, G, B, Lum, Spread;
        public TilePixelSample(byte r, byte g, byte b, byte lum, byte spread)
        {
            R = r; G = g; B = b; Lum = lum; Spread = spread;
        }
    }

    /// <summary>
    /// Returns a new cleaned image, or null for strength 0, a null or out-of-bounds image, an
    /// unusable lock, a background that is not uniform or already white, or when no pixel changes;
    /// callers keep the original on null. Strength outside 0..100 throws.
    /// </summary>
    public static IMemoryImage Apply(IMemoryImage image, int strength, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (strength < 0 || strength > 100) throw new ArgumentOutOfRangeException(nameof(strength), "Strength must be between 0 and 100.");
        if (strength == 0 || image == null) return null;

        int w = image.Width;
        int h = image.Height;
        if (w < MinDimension || h < MinDimension || w > MaxDimension || h > MaxDimension || (long)w * h > MaxPixels) return null;

        // Both the converted copy and its lock are released when the method returns, including
        // after the output image is built.
        using var src = image.CopyWithPixelFormat(ImagePixelFormat.RGB24);
        using var srcLock = src.Lock(LockMode.ReadOnly, out BitwiseImageData srcData);

        if (srcData.safePtr == IntPtr.Zero || srcData.bytesPerPixel < 3) return null;
        int bpp = srcData.bytesPerPixel;
        long bufferBytesPerRow = (long)w * bpp;
        if (bufferBytesPerRow > int.MaxValue || Math.Abs((long)srcData.stride) < bufferBytesPerRow ||
            srcData.rOff < 0 || srcData.rOff >= bpp || srcData.gOff < 0 || srcData.gOff >= bpp || srcData.bOff < 0 || srcData.bOff >= bpp)
            return null;

        int linearBytes = (int)bufferBytesPerRow;
        byte[] srcRowBuf = new byte[linearBytes];

        nint GetSrcRowPtr(int viewRow)
        {
            int bufRow = srcData.invertY ? (h - 1 - viewRow) : viewRow;
            return new nint(srcData.safePtr.ToInt64() + (long)bufRow * srcData.stride);
        }

        // Edge tiles may be partial, e.g. w=1000 gives 16 columns, the last only 40 pixels wide.
        int tilesX = (w + TileSize - 1) / TileSize;
        int tilesY = (h + TileSize - 1) / TileSize;
        int maxTiles = checked(tilesX * tilesY);

        var tileInfos = new TileInfo[tilesX, tilesY];

        // One sample list per tile column is reused for every tile row and cleared at the start of
        // each.
        var tileSamples = new List<TilePixelSample>[tilesX];
        for (int i = 0; i < tilesX; i++) tileSamples[i] = new List<TilePixelSample>(256);

        var candidateLumSamples = new List<byte>(256);
        var candidateRSamples = new List<byte>(256);
        var candidateGSamples = new List<byte>(256);
        var candidateBSamples = new List<byte>(256);
        var deviations = new List<int>(256);

        int confidentTileCount = 0;

        for (int ty = 0; ty < tilesY; ty++)
        {
            token.ThrowIfCancellationRequested();
            int yStart = ty * TileSize;
            int yEnd = Math.Min(h, yStart + TileSize);
            // A full 64-pixel tile samples every 4th row and column, 16×16=256 samples; a 10-pixel
            // edge tile steps by 2, giving 5 per axis.
            int yStep = Math.Max(1, Math.Min(4, (yEnd - yStart) / 4));

            for (int i = 0; i < tilesX; i++) tileSamples[i].Clear();

            for (int y = yStart; y < yEnd; y += yStep)
            {
                token.ThrowIfCancellationRequested();
                Marshal.Copy(GetSrcRowPtr(y), srcRowBuf, 0, linearBytes);

                for (int tx = 0; tx < tilesX; tx++)
                {
                    int xStart = tx * TileSize;
                    int xEnd = Math.Min(w, xStart + TileSize);
                    int xStep = Math.Max(1, Math.Min(4, (xEnd - xStart) / 4));

                    for (int x = xStart; x < xEnd; x += xStep)
                    {
                        int pos = x * bpp;
                        int rVal = srcRowBuf[pos + srcData.rOff];
                        int gVal = srcRowBuf[pos + srcData.gOff];
                        int bVal = srcRowBuf[pos + srcData.bOff];
                        if (srcData.invertColorSpace) { rVal = 255 - rVal; gVal = 255 - gVal; bVal = 255 - bVal; }

                        int lum = (rVal * 299 + gVal * 587 + bVal * 114) / 1000;
                        int spread = Math.Max(rVal, Math.Max(gVal, bVal)) - Math.Min(rVal, Math.Min(gVal, bVal));

                        tileSamples[tx].Add(new TilePixelSample((byte)rVal, (byte)gVal, (byte)bVal, (byte)lum, (byte)spread));
                    }
                }
            }

            for (int tx = 0; tx < tilesX; tx++)
            {
                var samples = tileSamples[tx];
                int count = samples.Count;
                // Fewer than 4 samples can occur only in very thin edge tiles and cannot give a
                // stable median.
                if (count < 4)
                {
                    tileInfos[tx, ty] = TileInfo.NotConfident;
                    continue;
                }

                candidateLumSamples.Clear(); candidateRSamples.Clear(); candidateGSamples.Clear(); candidateBSamples.Clear();

                for (int i = 0; i < count; i++)
                {
                    var sample = samples[i];
                    // Расширенный пропуск: кандидаты с насыщенностью до 30 (покрывает граничные кремовые/желтоватые фоны)
                    if (sample.Lum >= CandidateMinLuminance && sample.Spread <= CandidateMaxChromaSpread)
                    {
                        candidateLumSamples.Add(sample.Lum);
                        candidateRSamples.Add(sample.R);
                        candidateGSamples.Add(sample.G);
                        candidateBSamples.Add(sample.B);
                    }
                }

                int candCount = candidateLumSamples.Count;
                // At least 60% of a tile's samples must be bright near-grey candidates, e.g. 160
                // of 256.
                if (candCount < 4 || ((float)candCount / count) < RequiredMajorityCoverage)
                {
                    tileInfos[tx, ty] = TileInfo.NotConfident;
                    continue;
                }

                // Channels are sorted separately, so the median colour need not match any single
                // sample; with an even count the upper-middle element is taken.
                candidateLumSamples.Sort();
                candidateRSamples.Sort();
                candidateGSamples.Sort();
                candidateBSamples.Sort();

                int medY = candidateLumSamples[candCount / 2];
                int medR = candidateRSamples[candCount / 2];
                int medG = candidateGSamples[candCount / 2];
                int medB = candidateBSamples[candCount / 2];

                deviations.Clear();
                for (int i = 0; i < candCount; i++) deviations.Add(Math.Abs(candidateLumSamples[i] - medY));
                deviations.Sort();

                // Median absolute deviation of luminance measures how flat the paper is; values
                // above 10 indicate texture or print.
                float mad = deviations[candCount / 2];
                int medSpread = Math.Max(medR, Math.Max(medG, medB)) - Math.Min(medR, Math.Min(medG, medB));

                // Пороги допуска фоновой вариации: стм <= 10f, разброс <= 25, медиана тайла >= 170
                if (mad <= MaxTileMad && medSpread <= MaxTileMedianSpread && medY >= CandidateMinLuminance)
                {
                    tileInfos[tx, ty] = new TileInfo(true, medR, medG, medB, medY);
                    confidentTileCount++;
                }
                else
                {
                    tileInfos[tx, ty] = TileInfo.NotConfident;
                }
            }
        }

        // At least 60% of all tiles must be confident, otherwise the page is treated as not having
        // a uniform background.
        if (confidentTileCount == 0 || ((double)confidentTileCount / maxTiles) < 0.6) return null;

        // If every confident tile is 254 or brighter in all channels, the paper is already white
        // and null is returned.
        bool anyNonWhite = false;
        for (int cy = 0; cy < tilesY; cy++)
        {
            for (int cx = 0; cx < tilesX; cx++)
            {
                var tile = tileInfos[cx, cy];
                if (tile.IsConfident && (tile.R < 254f || tile.G < 254f || tile.B < 254f)) { anyNonWhite = true; break; }
            }
            if (anyNonWhite) break;
        }
        if (!anyNonWhite) return null;

        IMemoryImage dst = null;
        try
        {
            dst = image.ImageContext.Create(w, h, ImagePixelFormat.RGB24);

            // A non-normal or non-positive resolution falls back to 96 DPI on the output.
            float hRes = float.IsNormal(image.HorizontalResolution) && image.HorizontalResolution > 0f ? image.HorizontalResolution : 96f;
            float vRes = float.IsNormal(image.VerticalResolution) && image.VerticalResolution > 0f ? image.VerticalResolution : 96f;
            dst.SetResolution(hRes, vRes);

            using var dstLock = dst.Lock(LockMode.ReadWrite, out BitwiseImageData dstData);
            // Returning here still disposes dst through the finally block.
            if (dstData.safePtr == IntPtr.Zero || dstData.bytesPerPixel < 3) return null;
            int dstBpp = dstData.bytesPerPixel;
            long dstLinearBytesLong = (long)w * dstBpp;
            if (dstLinearBytesLong > int.MaxValue || Math.Abs((long)dstData.stride) < dstLinearBytesLong ||
                dstData.rOff < 0 || dstData.rOff >= dstBpp || dstData.gOff < 0 || dstData.gOff >= dstBpp || dstData.bOff < 0 || dstData.bOff >= dstBpp)
                return null;

            int dstLinearBytes = (int)dstLinearBytesLong;
            byte[] dstRowBuf = new byte[dstLinearBytes];

            nint GetDstRowPtr(int viewRow)
            {
                int bufRow = dstData.invertY ? (h - 1 - viewRow) : viewRow;
                return new nint(dstData.safePtr.ToInt64() + (long)bufRow * dstData.stride);
            }

            long totalReplaced = 0;

            for (int y = 0; y < h; y++)
            {
                token.ThrowIfCancellationRequested();

                Marshal.Copy(GetSrcRowPtr(y), srcRowBuf, 0, linearBytes);

                Array.Clear(dstRowBuf);

                for (int x = 0; x < w; x++)
                {
                    int sPos = x * bpp;
                    int dPos = x * dstBpp;
                    // Every pixel is first copied unchanged into the row buffer, converted only
                    // when the two images use different inversion conventions, so skipped pixels
                    // below keep their source value.
                    bool invert = (srcData.invertColorSpace != dstData.invertColorSpace);
                    byte Code(int srcOffset) => invert ? (byte)(255 - srcRowBuf[sPos + srcOffset]) : srcRowBuf[sPos + srcOffset];

                    dstRowBuf[dPos + dstData.rOff] = Code(srcData.rOff);
                    dstRowBuf[dPos + dstData.gOff] = Code(srcData.gOff);
                    dstRowBuf[dPos + dstData.bOff] = Code(srcData.bOff);
                }

                // Interpolation runs between tile centres, e.g. y=100 gives sy=68/64=1.0625, so
                // rows 1 and 2 are blended with wy=0.0625.
                float sy = (y - TileSize / 2f) / TileSize;
                int ty0 = (int)Math.Floor(sy);
                int ty1 = ty0 + 1;
                float wy = sy - ty0;
                // Before the first centre or past the last, both indices clamp to the edge tile
                // with zero weight, so no blending happens outward.
                if (ty0 < 0) { ty0 = 0; ty1 = 0; wy = 0f; } else if (ty1 >= tilesY) { ty0 = tilesY - 1; ty1 = tilesY - 1; wy = 0f; }

                for (int x = 0; x < w; x++)
                {
                    int tileCol = x / TileSize;
                    int tileRow = y / TileSize;
                    // Only pixels lying inside a confident tile are modified; neighbours merely
                    // shape the background estimate.
                    if (!tileInfos[tileCol, tileRow].IsConfident) continue;

                    float sx = (x - TileSize / 2f) / TileSize;
                    int tx0 = (int)Math.Floor(sx);
                    int tx1 = tx0 + 1;
                    float wx = sx - tx0;
                    if (tx0 < 0) { tx0 = 0; tx1 = 0; wx = 0f; } else if (tx1 >= tilesX) { tx0 = tilesX - 1; tx1 = tilesX - 1; wx = 0f; }

                    float w00 = (1f - wx) * (1f - wy);
                    float w10 = wx * (1f - wy);
                    float w01 = (1f - wx) * wy;
                    float w11 = wx * wy;

                    var t00 = tileInfos[tx0, ty0]; var t10 = tileInfos[tx1, ty0];
                    var t01 = tileInfos[tx0, ty1]; var t11 = tileInfos[tx1, ty1];

                    float eR = 0f, eG = 0f, eB = 0f, eW = 0f;
                    // Non-confident neighbours are left out, so eW falls below 1 near them and
                    // weakens the lightening there.
                    if (t00.IsConfident) { eR += w00 * t00.R; eG += w00 * t00.G; eB += w00 * t00.B; eW += w00; }
                    if (t10.IsConfident) { eR += w10 * t10.R; eG += w10 * t10.G; eB += w10 * t10.B; eW += w10; }
                    if (t01.IsConfident) { eR += w01 * t01.R; eG += w01 * t01.G; eB += w01 * t01.B; eW += w01; }
                    if (t11.IsConfident) { eR += w11 * t11.R; eG += w11 * t11.G; eB += w11 * t11.B; eW += w11; }

                    // Every neighbour weight being zero among confident tiles leaves no estimate,
                    // and the pixel keeps its copied value.
                    if (eW <= 0.001f) continue;

                    float bR = eR / eW;
                    float bG = eG / eW;
                    float bB = eB / eW;

                    int sPos = x * bpp;
                    int curR = srcRowBuf[sPos + srcData.rOff];
                    int curG = srcRowBuf[sPos + srcData.gOff];
                    int curB = srcRowBuf[sPos + srcData.bOff];
                    if (srcData.invertColorSpace) { curR = 255 - curR; curG = 255 - curG; curB = 255 - curB; }

                    int curSpread = Math.Max(curR, Math.Max(curG, curB)) - Math.Min(curR, Math.Min(curG, curB));
                    // Пиксели с разбросом каналов 9 и выше считаются цветными и не трогаются
                    if (curSpread >= SaturatedChromaThreshold) continue;

                    // Смягчение непрозрачности нейтральной альфы: фулл пропуск при dark spread <= 8, затухание до 9
                    float grayTolScale = curSpread <= NeutralChromaThreshold ? 1.0f : (SaturatedChromaThreshold - curSpread) / 1.0f;

                    // Сила осветления пропорциональна strength и весу уверенных тайлов
                    float effectiveAlpha = (strength / 100.0f) * eW * grayTolScale;
                    // At strength 50 with full weight the alpha is 0.5; zero or tiny values skip
                    // the pixel.
                    if (effectiveAlpha <= 0.001f) continue;

                    // Luminance uses the uninverted values, matching the scale of the tile
                    // medians.
                    int curY = (curR * 299 + curG * 587 + curB * 114) / 1000;
                    // Тёмные пиксели (текст) не осветляются
                    if (curY <= DarkPixelThreshold) continue;

                    float bgY = (bR * 299f + bG * 587f + bB * 114f) / 1000f;
                    // Pixels more than 3 levels brighter than the local paper are left as they
                    // are, as is paper that is itself dark.
                    if (bgY <= DarkPixelThreshold) continue;
                    if (curY > (bgY + 3f)) continue;

                    float lumNeutralScale = 1.0f;
                    // Pixels darker than the paper are lightened quadratically less, e.g. bgY=220
                    // and curY=170 give sNorm=0.5 and scale 0.25, protecting anti-aliased ink
                    // edges.
                    if (curY < bgY)
                    {
                        float sNorm = (curY - DarkPixelThreshold) / (bgY - DarkPixelThreshold);
                        lumNeutralScale = sNorm * sNorm;
                    }

                    float finalA = effectiveAlpha * lumNeutralScale;
                    // Each channel moves by its paper-to-white gap times alpha, e.g. paper R=220,
                    // curR=220 and finalA=1 give 220+35=255.
                    float addR = (255f - bR) * finalA;
                    float addG = (255f - bG) * finalA;
                    float addB = (255f - bB) * finalA;

                    int nR = (int)Math.Round(curR + addR);
                    int nG = (int)Math.Round(curG + addG);
                    int nB = (int)Math.Round(curB + addB);
                    // Clamped to 0..255 so rounding or an overly bright pixel cannot wrap when
                    // cast to byte.
                    nR = nR > 255 ? 255 : (nR < 0 ? 0 : nR);
                    nG = nG > 255 ? 255 : (nG < 0 ? 0 : nG);
                    nB = nB > 255 ? 255 : (nB < 0 ? 0 : nB);

                    // Counts pixels whose value actually changed; a total of zero makes the method
                    // return null.
                    if (nR != curR || nG != curG || nB != curB) totalReplaced++;

                    int dPos = x * dstBpp;
                    // The value is converted to the destination's convention only after counting,
                    // so the comparison above used normal values.
                    if (dstData.invertColorSpace) { nR = 255 - nR; nG = 255 - nG; nB = 255 - nB; }

                    dstRowBuf[dPos + dstData.rOff] = (byte)nR;
                    dstRowBuf[dPos + dstData.gOff] = (byte)nG;
                    dstRowBuf[dPos + dstData.bOff] = (byte)nB;
                }

                Marshal.Copy(dstRowBuf, 0, GetDstRowPtr(y), dstLinearBytes);
            }

            // Returning null here still disposes dst in the finally block.
            if (totalReplaced == 0) return null;

            token.ThrowIfCancellationRequested();
            var result = dst;
            // Clearing dst hands ownership to the caller so the finally block does not dispose the
            // returned image.
            dst = null;
            return result;
        }
        finally
        {
            dst?.Dispose();
        }
    }
}
