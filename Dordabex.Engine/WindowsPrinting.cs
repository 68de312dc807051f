/*
 * Lays out and prints raster page images on Windows printers, with all geometry in hundredths of
 * an inch. Print first checks every file: it builds the printable rectangle relative to the
 * drawing origin and runs ImageRectangle on each image, so bad DPI, oversized images or content
 * beyond the printable area fail before any job starts. It then prints through a PrintPage handler
 * that reopens each image, repeats the layout against that page's settings and draws it in inch
 * units. LayoutRectangle holds the fit-or-100% placement math, and FitRectangle is an integer
 * variant for pixel rectangles.
 */
using System.Runtime.Versioning;
using System.Drawing.Printing;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Dordabex.Engine;

public static class WindowsPrinting {
	[SupportedOSPlatform("windows10.0")]
	public static IReadOnlyList<string> GetPrinters() => PrinterSettings.InstalledPrinters.Cast<string>().ToArray();

	/// <summary>
	/// Scales the image uniformly to the largest size that fits and centres it. For example, a
	/// 200×100 image in a 0,0,100,100 box gives scale 0.5 and a 100×50 result at (0,25). Each side
	/// is kept at least 1, so extreme aspect ratios still give a drawable rectangle, and integer
	/// division puts any odd leftover pixel on the far side.
	/// </summary>
	public static Rectangle FitRectangle(Size image, Rectangle bounds) {
		if (image.Width <= 0 || image.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0) throw new ArgumentException("Некорректные размеры для печати.");
		double scale = Math.Min(bounds.Width / (double)image.Width, bounds.Height / (double)image.Height);
		int width = Math.Max(1, (int)Math.Round(image.Width * scale)), height = Math.Max(1, (int)Math.Round(image.Height * scale));
		return new Rectangle(bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height);
	}

	/// <summary>
	/// Converts pixels and DPI into hundredths of an inch, the unit of PageSettings.PrintableArea,
	/// and centres the result in printableBounds either scaled to fit or at physical size.
	/// </summary>
	public static RectangleF LayoutRectangle(Size pixels, double dpiX, double dpiY, RectangleF printableBounds, PrintScale scale) {
		if (pixels.Width <= 0 || pixels.Height <= 0) throw new ArgumentException("Размеры изображения должны быть положительными числами.", nameof(pixels));
		if (double.IsNaN(dpiX) || double.IsInfinity(dpiX) || dpiX <= 0) throw new ArgumentException("DPI по горизонтали должен быть конечным положительным числом.", nameof(dpiX));
		if (double.IsNaN(dpiY) || double.IsInfinity(dpiY) || dpiY <= 0) throw new ArgumentException("DPI по вертикали должен быть конечным положительным числом.", nameof(dpiY));
		if (float.IsNaN(printableBounds.X) || float.IsInfinity(printableBounds.X) || float.IsNaN(printableBounds.Y) || float.IsInfinity(printableBounds.Y) || float.IsNaN(printableBounds.Width) || float.IsInfinity(printableBounds.Width) || float.IsNaN(printableBounds.Height) || float.IsInfinity(printableBounds.Height) || printableBounds.Width <= 0 || printableBounds.Height <= 0) throw new ArgumentException("Область печати должна содержать корректные конечные положительные размеры.", nameof(printableBounds));
		if (scale != PrintScale.Fit && scale != PrintScale.ActualSize) throw new ArgumentException("Недопустимое значение режима масштабирования печати.", nameof(scale));
		// Cap on sizes and offsets in hundredths of an inch, so the float casts and centring
		// arithmetic below stay finite.
		const double MaxPhysicalSize = 10000000d;
		const float MaxPhysicalFloat = 10000000f;
		// For example, 2480 px at 300 DPI gives about 826.7 hundredths of an inch, which is about
		// 210 mm.
		double widthHun = pixels.Width / dpiX * 100, heightHun = pixels.Height / dpiY * 100;
		if (double.IsNaN(widthHun) || double.IsInfinity(widthHun) || widthHun <= 0 || widthHun > MaxPhysicalSize || double.IsNaN(heightHun) || double.IsInfinity(heightHun) || heightHun <= 0 || heightHun > MaxPhysicalSize || printableBounds.Width > MaxPhysicalFloat || printableBounds.Height > MaxPhysicalFloat || Math.Abs(printableBounds.X) > MaxPhysicalFloat || Math.Abs(printableBounds.Y) > MaxPhysicalFloat) throw new ArgumentException("Геометрия печати выходит за допустимые безопасные пределы.");
		float width, height, x, y;
		// At 100% an image larger than the area is rejected, not cropped, and the message gives
		// both sizes in millimetres (hundredths × 0.254).
		if (scale == PrintScale.ActualSize) {
			if (widthHun > printableBounds.Width || heightHun > printableBounds.Height) throw new InvalidOperationException($"Изображение ({widthHun / 100 * 25.4:0.#} × {heightHun / 100 * 25.4:0.#} мм) превышает печатную область ({printableBounds.Width / 100 * 25.4:0.#} × {printableBounds.Height / 100 * 25.4:0.#} мм) в масштабе 100%. Выберите режим «Вписать в печатную область» или обрежьте пустые поля изображения.");
			width = (float)widthHun; height = (float)heightHun;
			x = printableBounds.X + (printableBounds.Width - width) / 2f; y = printableBounds.Y + (printableBounds.Height - height) / 2f;
			return new RectangleF(x, y, width, height);
		}
		// Uses the tighter ratio. For 826.7×1169.3 into 800×1100, the ratios 0.968 and 0.941 give
		// 0.941, so the result is about 777.7×1100 and is centred horizontally.
		double fitScale = Math.Min(printableBounds.Width / widthHun, printableBounds.Height / heightHun);
		width = (float)(widthHun * fitScale);
		height = (float)(heightHun * fitScale);
		// Clamps after the double-to-float cast, since rounding can leave a side slightly above
		// the area and make the centring offset negative.
		if (width > printableBounds.Width) width = printableBounds.Width;
		if (height > printableBounds.Height) height = printableBounds.Height;
		x = printableBounds.X + (printableBounds.Width - width) / 2f; y = printableBounds.Y + (printableBounds.Height - height) / 2f;
		return new RectangleF(x, y, width, height);
	}

	/// <summary>
	/// Returns where the image goes within printableBounds, or throws when it cannot print as
	/// asked. Fit delegates to LayoutRectangle. ActualSize centres the image at physical size; an
	/// overflowing image is still accepted when every pixel falling outside the area is fully
	/// transparent or pure white.
	/// </summary>
	[SupportedOSPlatform("windows10.0")]
	public static RectangleF ImageRectangle(Image image, RectangleF printableBounds, PrintScale scale, CancellationToken token = default) {
		token.ThrowIfCancellationRequested();
		if (image is null) throw new ArgumentNullException(nameof(image));
		if (scale != PrintScale.Fit && scale != PrintScale.ActualSize) throw new ArgumentException("Недопустимое значение режима масштабирования печати.", nameof(scale));
		// Multiplying in long keeps width×height from overflowing int; the pixel cap and the
		// 4-bytes-per-pixel budget bound the 32bpp buffer scanned below.
		long pixelCount = (long)image.Width * image.Height;
		if (image.Width > 65536 || image.Height > 65536 || pixelCount <= 0 || pixelCount > 128000000) throw new ArgumentException("Размер изображения превышает допустимый предел 128 Мп.", nameof(image));
		if (pixelCount * 4 > 512L * 1024 * 1024) throw new ArgumentException("Требуемый объем памяти превышает бюджет 512 МиБ.", nameof(image));
		double sourceDpiX = image.HorizontalResolution, sourceDpiY = image.VerticalResolution;
		// Computed even for ActualSize, so DPI and bounds validation happens before any pixel is
		// read.
		RectangleF fitRect = LayoutRectangle(image.Size, sourceDpiX, sourceDpiY, printableBounds, PrintScale.Fit);
		if (scale == PrintScale.Fit) return fitRect;
		double widthHun = image.Width / sourceDpiX * 100, heightHun = image.Height / sourceDpiY * 100;
		float width = (float)widthHun, height = (float)heightHun;
		float x = printableBounds.X + (printableBounds.Width - width) / 2, y = printableBounds.Y + (printableBounds.Height - height) / 2;
		RectangleF actualRect = new(x, y, width, height);
		if (widthHun <= printableBounds.Width && heightHun <= printableBounds.Height) return actualRect;
		token.ThrowIfCancellationRequested();
		// A column counts as inside only if its whole span, 100/DPI hundredths of an inch (0.333
		// at 300 DPI), lies within the area; the 0.0001 tolerance absorbs float rounding at exact
		// edges.
		bool[] columns = new bool[image.Width];
		for (int px = 0; px < image.Width; px++) {
			float left = actualRect.X + (float)(px * 100d / sourceDpiX), right = actualRect.X + (float)((px + 1) * 100d / sourceDpiX);
			columns[px] = left >= printableBounds.X - 0.0001f && right <= printableBounds.Right + 0.0001f;
		}
		bool[] rows = new bool[image.Height];
		for (int py = 0; py < image.Height; py++) {
			float top = actualRect.Y + (float)(py * 100d / sourceDpiY), bottom = actualRect.Y + (float)((py + 1) * 100d / sourceDpiY);
			rows[py] = top >= printableBounds.Y - 0.0001f && bottom <= printableBounds.Bottom + 0.0001f;
		}
		if (image is not Bitmap bitmap) throw new ArgumentException("Для проверки полей требуется растровое изображение.", nameof(image));
		// These formats are read as 32bpp ARGB for the check; any other format is refused.
		switch (bitmap.PixelFormat) {
		case PixelFormat.Format16bppRgb555:
		case PixelFormat.Format16bppRgb565:
		case PixelFormat.Format24bppRgb:
		case PixelFormat.Format32bppRgb:
		case PixelFormat.Format1bppIndexed:
		case PixelFormat.Format4bppIndexed:
		case PixelFormat.Format8bppIndexed:
		case PixelFormat.Format32bppArgb:
			break;
		default:
			throw new InvalidOperationException("Для проверки полей этого формата невозможно сохранить точность цвета. Выберите «Вписать в печатную область» или обрежьте поля до печати в масштабе 100%.");
		}
		const PixelFormat checkFormat = PixelFormat.Format32bppArgb;
		// Locking as 32bpp ARGB gives the same B,G,R,A byte order for every pixel, whatever the
		// source format. The finally block unlocks even when the scan throws.
		System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, checkFormat);
		try {
			int stride = data.Stride, w = bitmap.Width, h = bitmap.Height, rowBytes = w * 4;
			// Stride is negative for bottom-up bitmaps, hence Math.Abs. A stride shorter than w×4
			// bytes could not hold a full row for the copy below.
			if (data.Scan0 == IntPtr.Zero || Math.Abs(stride) < rowBytes) throw new InvalidOperationException("Некорректный шаг строк (stride) в растровом буфере.");
			byte[] rowData = new byte[rowBytes];
			IntPtr ptr = data.Scan0;
			for (int py = 0; py < h; py++) {
				token.ThrowIfCancellationRequested();
				Marshal.Copy(ptr + py * stride, rowData, 0, rowBytes);
				for (int px = 0; px < w; px++) { int offset = px * 4;
					bool inside = rows[py] && columns[px];
					if (!inside) {
						byte b = rowData[offset], g = rowData[offset + 1], r = rowData[offset + 2], a = rowData[offset + 3];
						// An outside pixel fails only when it is visible and not pure white: a=0
						// passes in any colour, and 255,255,255 passes at any alpha.
						if (a != 0 && (b != 255 || g != 255 || r != 255)) throw new InvalidOperationException($"Изображение ({widthHun / 100 * 25.4:0.#} × {heightHun / 100 * 25.4:0.#} мм) содержит элементы за пределами печатной области ({printableBounds.Width / 100 * 25.4:0.#} × {printableBounds.Height / 100 * 25.4:0.#} мм) в масштабе 100%. Белые поля могут выходить за границы печати, но значащее содержимое должно помещаться целиком. Обрежьте изображение, измените ориентацию или выберите режим «Вписать в печатную область».");
					}
				}
			}
		} finally { bitmap.UnlockBits(data); }
		return actualRect;
	}

	/// <summary>
	/// Validates the arguments and every page before spooling, so a missing file or overflowing
	/// page throws before any part of the job reaches the printer. Pages print in imagePaths order,
	/// one image per page.
	/// </summary>
	public static void Print(IReadOnlyList<string> imagePaths, string printerName, short copies, bool landscape, CancellationToken token = default, PrintScale scale = PrintScale.Fit) {
		if (!OperatingSystem.IsWindowsVersionAtLeast(10)) throw new PlatformNotSupportedException("Этот адаптер печати требует Windows 10/11.");
		if (imagePaths is null || imagePaths.Count == 0 || copies <= 0 || copies > 999) throw new ArgumentException("Выберите страницы и число копий от 1 до 999.");
		if (scale != PrintScale.Fit && scale != PrintScale.ActualSize) throw new ArgumentException("Недопустимый масштаб печати.", nameof(scale));
		foreach (var path in imagePaths) if (!File.Exists(path)) throw new FileNotFoundException("Страница для печати отсутствует.", path);
		// StandardPrintController prints without a status dialog. With OriginAtMargins false the
		// Graphics origin is the hard-margin corner, which is why the margins are subtracted
		// below.
		using var document = new PrintDocument { DocumentName = "Сканцеляр", PrintController = new StandardPrintController(), OriginAtMargins = false };
		document.PrinterSettings.PrinterName = printerName;
		if (string.IsNullOrWhiteSpace(printerName) || !document.PrinterSettings.IsValid) throw new ArgumentException("Принтер недоступен.");
		if (document.PrinterSettings.MaximumCopies > 0 && copies > document.PrinterSettings.MaximumCopies) throw new ArgumentException("Принтер не поддерживает такое число копий.");
		document.PrinterSettings.Copies = copies;
		// Orientation is set before reading PrintableArea, so the pre-flight bounds use the same
		// orientation as printing.
		document.DefaultPageSettings.Landscape = landscape;
		token.ThrowIfCancellationRequested();
		PageSettings dps = document.DefaultPageSettings;
		RectangleF pa = dps.PrintableArea;
		float hardX = dps.HardMarginX, hardY = dps.HardMarginY;
		// Moves the printable area into drawing coordinates, whose origin is the hard-margin
		// corner.
		RectangleF printable = new(pa.X - hardX, pa.Y - hardY, pa.Width, pa.Height);

		// Pre-flight pass: each image's DPI and layout are checked with the same bounds and the
		// rectangle is discarded, so any failure stops the job before printing.
		foreach (var path in imagePaths) {
			token.ThrowIfCancellationRequested();
			using var image = Image.FromFile(path);
			double ix = image.HorizontalResolution, iy = image.VerticalResolution;
			if (double.IsNaN(ix) || double.IsInfinity(ix) || ix <= 0 || double.IsNaN(iy) || double.IsInfinity(iy) || iy <= 0) throw new InvalidOperationException($"Файл «{Path.GetFileName(path)}» содержит некорректное разрешение DPI ({ix}x{iy}).");
			ImageRectangle(image, printable, scale, token);
		}
		token.ThrowIfCancellationRequested();
		int index = 0;
		document.PrintPage += Print;
		token.ThrowIfCancellationRequested();
		document.Print();
		token.ThrowIfCancellationRequested();
		// Runs once per page and uses the shared index to choose the file. It reopens the image,
		// so only one image is held at a time, and recomputes the bounds from this page's
		// settings.
		void Print(object sender, PrintPageEventArgs e) {
			if (!OperatingSystem.IsWindowsVersionAtLeast(10)) throw new PlatformNotSupportedException();
			token.ThrowIfCancellationRequested();
			using var image = Image.FromFile(imagePaths[index]);
			double sourceDpiX = image.HorizontalResolution, sourceDpiY = image.VerticalResolution;
			if (double.IsNaN(sourceDpiX) || double.IsInfinity(sourceDpiX) || sourceDpiX <= 0 || double.IsNaN(sourceDpiY) || double.IsInfinity(sourceDpiY) || sourceDpiY <= 0) throw new InvalidOperationException($"Файл «{Path.GetFileName(imagePaths[index])}» содержит некорректное разрешение DPI.");
			RectangleF printableArea = e.PageSettings.PrintableArea;
			float hardMarginX = e.PageSettings.HardMarginX, hardMarginY = e.PageSettings.HardMarginY;
			RectangleF pageBounds = new(printableArea.X - hardMarginX, printableArea.Y - hardMarginY, printableArea.Width, printableArea.Height);
			RectangleF rect = ImageRectangle(image, pageBounds, scale, token);
			Graphics? graphics = e.Graphics;
			if (graphics is null) throw new IOException("Принтер не создал поверхность страницы.");
			// The layout is in hundredths, so switching to inches and dividing by 100 converts it.
			// The pixel source rectangle draws the whole image into the destination.
			graphics.PageUnit = GraphicsUnit.Inch;
			var destination = new RectangleF(rect.X / 100f, rect.Y / 100f, rect.Width / 100f, rect.Height / 100f);
			var source = new RectangleF(0, 0, image.Width, image.Height);
			graphics.DrawImage(image, destination, source, GraphicsUnit.Pixel);
			// index advances here, so the next call reads the following path, and the job ends
			// after the last one.
			e.HasMorePages = ++index < imagePaths.Count;
		}
	}
}
