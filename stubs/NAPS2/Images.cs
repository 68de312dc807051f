// Stand-in for the image part of the NAPS2 SDK, which NuGet does not serve here. Only the members
// that Dordabex calls, written from its callers; decoding and encoding go through ImageSharp.
using System.Runtime.InteropServices;
using NAPS2.Images.Transforms;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NAPS2.Images
{
    /// <summary>BW1 is a two-colour image; every image is kept in memory as RGB24.</summary>
    public enum ImagePixelFormat { RGB24, BW1 }

    public enum LockMode { ReadOnly, ReadWrite }

    public enum ImageFileFormat { Png, Jpeg, Bmp, Tiff }

    public enum PageSizeUnit { Millimetre }

    public sealed class ImageSaveOptions
    {
        /// <summary>JPEG quality, 1 to 100.</summary>
        public int Quality { get; init; } = 75;
    }

    public sealed record PageSize(decimal Width, decimal Height, PageSizeUnit Unit)
    {
        public decimal WidthInMm => Width;
        public decimal HeightInMm => Height;
    }

    /// <summary>A locked pixel buffer: row y starts at safePtr + y * stride.</summary>
    public readonly record struct BitwiseImageData(IntPtr safePtr, int stride, int bytesPerPixel, int rOff, int gOff, int bOff, bool invertY, bool invertColorSpace);

    public interface IMemoryImage : IDisposable
    {
        ImageContext ImageContext { get; }
        int Width { get; }
        int Height { get; }
        float HorizontalResolution { get; }
        float VerticalResolution { get; }
        void SetResolution(float horizontal, float vertical);
        /// <summary>Pins the pixels until the returned object is disposed.</summary>
        IDisposable Lock(LockMode mode, out BitwiseImageData data);
        IMemoryImage CopyWithPixelFormat(ImagePixelFormat format);
        IMemoryImage Clone();
        /// <summary>Looks at the pixels: BW1 when every pixel is black or white, else RGB24.</summary>
        ImagePixelFormat UpdateLogicalPixelFormat();
        void Save(string path, ImageFileFormat format, ImageSaveOptions? options = null);
    }

    public class ImageContext
    {
        public IMemoryImage Load(string path)
        {
            using var image = SixLabors.ImageSharp.Image.Load<Rgb24>(path);
            return FromImageSharp(image.Frames.RootFrame, image.Metadata);
        }

        public IMemoryImage Create(int width, int height, ImagePixelFormat format)
        {
            if (width < 1 || height < 1) throw new ArgumentException("Некорректный размер изображения.");
            // The format argument is ignored in this stub, so every image gets three bytes per
            // pixel, whereas NAPS2 creates the image in the pixel format it is asked for.
            return new MemoryImage(this, width, height, new byte[checked(width * height * 3)]);
        }

        /// <summary>Returns a new image; the input stays the caller's to dispose.</summary>
        public IMemoryImage PerformTransform(IMemoryImage image, Transform transform)
        {
            using var sharp = ToImageSharp(image);
            switch (transform)
            {
                case ResizeTransform resize:
                    sharp.Mutate(x => x.Resize(resize.Width, resize.Height));
                    break;
                case RotationTransform rotation:
                    var angle = ((rotation.Angle % 360) + 360) % 360;
                    if (angle % 90 == 0)
                    {
                        sharp.Mutate(x => x.Rotate((RotateMode)(int)angle));
                        if (angle % 180 != 0) return FromImageSharp(sharp.Frames.RootFrame, image.VerticalResolution, image.HorizontalResolution);
                        break;
                    }
                    // Any other angle turns the page clockwise about its centre on a canvas of the
                    // same size, with white where no source pixel lands.
                    using (var turned = sharp.CloneAs<Rgba32>())
                    {
                        turned.Mutate(x => x.Rotate((float)angle).BackgroundColor(Color.White)
                            .Crop(new Rectangle((x.GetCurrentSize().Width - image.Width) / 2, (x.GetCurrentSize().Height - image.Height) / 2, image.Width, image.Height)));
                        using var flat = turned.CloneAs<Rgb24>();
                        return FromImageSharp(flat.Frames.RootFrame, image.HorizontalResolution, image.VerticalResolution);
                    }
                default:
                    throw new NotSupportedException(transform.GetType().Name);
            }
            return FromImageSharp(sharp.Frames.RootFrame, image.HorizontalResolution, image.VerticalResolution);
        }

        internal IMemoryImage FromImageSharp(ImageFrame<Rgb24> frame, ImageMetadata metadata) =>
            FromImageSharp(frame, Dpi(metadata.HorizontalResolution, metadata.ResolutionUnits), Dpi(metadata.VerticalResolution, metadata.ResolutionUnits));

        private IMemoryImage FromImageSharp(ImageFrame<Rgb24> frame, float dpiX, float dpiY)
        {
            var pixels = new byte[checked(frame.Width * frame.Height * 3)];
            frame.CopyPixelDataTo(pixels);
            var image = new MemoryImage(this, frame.Width, frame.Height, pixels);
            image.SetResolution(dpiX, dpiY);
            return image;
        }

        internal static Image<Rgb24> ToImageSharp(IMemoryImage image)
        {
            using var copy = (MemoryImage)image.Clone();
            var sharp = SixLabors.ImageSharp.Image.LoadPixelData<Rgb24>(copy.Pixels, copy.Width, copy.Height);
            sharp.Metadata.ResolutionUnits = PixelResolutionUnit.PixelsPerInch;
            sharp.Metadata.HorizontalResolution = image.HorizontalResolution;
            sharp.Metadata.VerticalResolution = image.VerticalResolution;
            return sharp;
        }

        internal static IImageEncoder Encoder(ImageFileFormat format, ImageSaveOptions? options) => format switch
        {
            ImageFileFormat.Png => new PngEncoder(),
            ImageFileFormat.Jpeg => new JpegEncoder { Quality = options?.Quality ?? 75 },
            ImageFileFormat.Bmp => new BmpEncoder { BitsPerPixel = BmpBitsPerPixel.Pixel24 },
            _ => new TiffEncoder { BitsPerPixel = TiffBitsPerPixel.Bit24, Compression = TiffCompression.Deflate }
        };

        // Files store dots per metre or per centimetre too; rounding to 0.01 gives back 300 for a
        // 300 dpi page stored as 11811 dots per metre.
        private static float Dpi(double value, PixelResolutionUnit unit) => (float)Math.Round(unit switch
        {
            PixelResolutionUnit.PixelsPerInch => value,
            PixelResolutionUnit.PixelsPerCentimeter => value * 2.54,
            PixelResolutionUnit.PixelsPerMeter => value * 0.0254,
            _ => 0
        }, 2);
    }

    internal sealed class MemoryImage(ImageContext context, int width, int height, byte[] pixels) : IMemoryImage
    {
        internal byte[] Pixels => pixels;
        public ImageContext ImageContext => context;
        public int Width => width;
        public int Height => height;
        public float HorizontalResolution { get; private set; }
        public float VerticalResolution { get; private set; }
        private ImagePixelFormat logicalFormat = ImagePixelFormat.RGB24;

        public void SetResolution(float horizontal, float vertical) => (HorizontalResolution, VerticalResolution) = (horizontal, vertical);

        public IDisposable Lock(LockMode mode, out BitwiseImageData data)
        {
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            data = new BitwiseImageData(handle.AddrOfPinnedObject(), width * 3, 3, 0, 1, 2, false, false);
            return new Pin(handle);
        }

        /// <summary>
        /// The format argument is ignored and a plain RGB24 clone comes back, unlike NAPS2, which
        /// converts the copy to the requested pixel format.
        /// </summary>
        public IMemoryImage CopyWithPixelFormat(ImagePixelFormat format) => Clone();

        public IMemoryImage Clone()
        {
            var copy = new MemoryImage(context, width, height, (byte[])pixels.Clone()) { logicalFormat = logicalFormat };
            copy.SetResolution(HorizontalResolution, VerticalResolution);
            return copy;
        }

        public ImagePixelFormat UpdateLogicalPixelFormat()
        {
            var twoColour = true;
            for (var i = 0; i < pixels.Length && twoColour; i += 3)
                twoColour = pixels[i] == pixels[i + 1] && pixels[i] == pixels[i + 2] && pixels[i] is 0 or 255;
            return logicalFormat = twoColour ? ImagePixelFormat.BW1 : ImagePixelFormat.RGB24;
        }

        public void Save(string path, ImageFileFormat format, ImageSaveOptions? options = null)
        {
            using var sharp = ImageContext.ToImageSharp(this);
            sharp.Save(path, ImageContext.Encoder(format, options));
        }

        /// <summary>
        /// Disposing does nothing in this stub, since the pixels live in a managed array; in NAPS2,
        /// disposing an image releases the platform image underneath it.
        /// </summary>
        public void Dispose() { }

        private sealed class Pin(GCHandle handle) : IDisposable
        {
            public void Dispose() { if (handle.IsAllocated) handle.Free(); }
        }
    }
}

namespace NAPS2.Images.Transforms
{
    public abstract record Transform;

    public sealed record ResizeTransform(int Width, int Height) : Transform;

    /// <summary>Degrees, clockwise.</summary>
    public sealed record RotationTransform(double Angle) : Transform;
}

namespace NAPS2.Images.Gdi
{
    /// <summary>
    /// Stand-in for the Windows GDI image context: it works as the plain ImageContext, since GDI
    /// is not on these machines.
    /// </summary>
    public sealed class GdiImageContext : ImageContext;
}
