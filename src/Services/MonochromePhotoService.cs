using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Converts a photo of dark tools on a light background into a monochrome image. The gray values are
/// smoothed with a Gaussian filter that is corrected along detected edges so that the tool edges stay
/// sharp, and are then compared against a threshold. A band along the photo edges is always left white.
/// </summary>
internal static class MonochromePhotoService
{
	internal const int DefaultThreshold = 128;

	internal sealed record Result(BitmapSource Image, byte[] Gray, int Threshold, int BorderPixels);

	/// <summary>Filters the photo and creates its monochrome image.</summary>
	/// <param name="photo">The photo in device pixels.</param>
	/// <param name="mmPerPixel">The calibrated millimeters per pixel. The white border band is about one
	/// millimeter wide, at most a quarter of the smaller photo side.</param>
	internal static Result Prepare(BitmapSource photo, double mmPerPixel, int threshold = DefaultThreshold)
	{
		int width = photo.PixelWidth;
		int height = photo.PixelHeight;
		// Band of about one millimeter around the photo, limited to a quarter of the smaller side.
		int pixelsPerMm = (int)Math.Ceiling(1 / mmPerPixel);
		int border = Math.Min(pixelsPerMm, Math.Min(width, height) / 4);

		FormatConvertedBitmap grayImage = new(photo, PixelFormats.Gray8, null, 0);
		grayImage.Freeze();
		byte[] gray = new byte[width * height];
		// Gray8 has one byte per pixel, so the row stride equals the width and the array holds
		// exactly width*height bytes.
		grayImage.CopyPixels(gray, width, 0);

		gray = FilterGrayValues(gray, width, height);
		// The clamped value is what Result reports.
		threshold = Math.Clamp(threshold, 0, byte.MaxValue);
		return new Result(Binarize(photo, gray, threshold, border), gray, threshold, border);
	}

	/// <summary>
	/// Denoises the gray values with a 3x3 Gaussian blur. Pixels at least two pixels away from the image
	/// edges are additionally corrected along a detected tool edge, so that the blur doesn't round it.
	/// </summary>
	private static byte[] FilterGrayValues(byte[] gray, int width, int height)
	{
		byte[] filtered = new byte[gray.Length];

		for (int y = 0; y < height; y++)
		{
			int up = Math.Max(0, y - 1) * width;
			int row = y * width;
			int down = Math.Min(height - 1, y + 1) * width;

			for (int x = 0; x < width; x++)
			{
				int left = Math.Max(0, x - 1);
				int right = Math.Min(width - 1, x + 1);
				// This is the outer product of the 1-2-1 kernel with weights summing to 16, and
				// the +8 rounds to the nearest value. Neighbours outside the image are replaced by
				// the nearest edge pixel.
				int gaussian = (gray[up + left] + 2 * gray[up + x] + gray[up + right] +
								2 * (gray[row + left] + 2 * gray[row + x] + gray[row + right]) +
								gray[down + left] + 2 * gray[down + x] + gray[down + right] + 8) / 16;

				int index = row + x;
				// FilterAlongEdge reads up to two steps of normal, which can be a diagonal of
				// stride+1, so the two-pixel margin keeps every index inside the array.
				filtered[index] = x >= 2 && x < width - 2 && y >= 2 && y < height - 2
					? FilterAlongEdge(gray, index, width, gaussian)
					: (byte)gaussian;
			}
		}
		return filtered;
	}

	/// <summary>
	/// Estimates the edge orientation from a Sobel pair, rounded onto the eight pixel directions. Where
	/// the gradient is weak, the blurred value is kept. Otherwise the pixel is smoothed along the contour,
	/// the less the higher the contrast there, and where the profile across the contour rises steadily
	/// with enough curvature, the value is moved by at most 14 gray levels within the profile range.
	/// </summary>
	private static byte FilterAlongEdge(byte[] gray, int index, int stride, int gaussian)
	{
		int sobelX = gray[index - stride + 1] + 2 * gray[index + 1] + gray[index + stride + 1] -
			gray[index - stride - 1] - 2 * gray[index - 1] - gray[index + stride - 1];
		int sobelY = gray[index + stride - 1] + 2 * gray[index + stride] + gray[index + stride + 1] -
			gray[index - stride - 1] - 2 * gray[index - stride] - gray[index - stride + 1];
		int gx = Math.Abs(sobelX);
		int gy = Math.Abs(sobelY);
		if (Math.Max(gx, gy) < 48)
		{
			// Hardly any edge - kept at the blurred value.
			return (byte)gaussian;
		}

		// If one gradient component is less than half of the other, its axis is dropped. This
		// snaps the direction onto one of the eight neighbour directions.
		int sx = 2 * gx < gy ? 0 : Math.Sign(sobelX);
		int sy = 2 * gy < gx ? 0 : Math.Sign(sobelY);
		int normal = sx + sy * stride;        // across the assumed contour
		// The tangent is the normal rotated by 90 degrees, still one neighbour step.
		int tangent = -sy + sx * stride;       // along the assumed contour
		byte center = gray[index], below = gray[index - tangent], above = gray[index + tangent];

		int contrast = Math.Max(Math.Abs(below - center), Math.Abs(above - center));
		// At zero contrast the pixel becomes the mean of its two tangent neighbours, and at 48 or
		// more it stays unchanged. For example, with center 100, neighbours 90 and 110, and
		// contrast 10, the factor is 0.79.
		double corrected = center + ((below + above) / 2.0 - center) * Math.Clamp(1 - contrast / 48.0, 0, 1);

		byte firstNormal = gray[index - normal], lastNormal = gray[index + normal];
		byte firstRun = gray[index - 2 * normal], lastRun = gray[index + 2 * normal];
		// This is the outer rise across the profile minus the inner rise. It is positive when the
		// profile steepens beyond the adjacent pixels.
		int curvature = lastRun - firstRun - (lastNormal - firstNormal);
		if (lastNormal > firstNormal && curvature >= 8 && firstRun <= firstNormal && lastRun >= lastNormal)
		{
			// Moved away from the mean of the outer profile values, limited to 14 levels and clamped to the profile range.
			double strength = Math.Min(1, curvature / 48.0);
			double contourPosition = corrected - (firstRun + lastRun) / 2.0;
			// The value is clamped between min(center, firstRun) and max(center, lastRun), so it
			// never leaves the local profile.
			corrected = Math.Clamp(corrected + Math.Clamp(strength * contourPosition, -14, 14),
				Math.Min(center, firstRun), Math.Max(center, lastRun));
		}
		// Every step blends or clamps byte values, so the rounded result stays within 0 to 255.
		return (byte)Math.Round(corrected);
	}

	/// <summary>
	/// Creates a monochrome 1bpp image from filtered gray values. Pixels lighter than the threshold, pure
	/// white pixels and the border band become white, all other pixels black.
	/// </summary>
	/// <param name="border">Width in pixels of the band along the image edges that is left white.</param>
	/// <param name="threshold">Values above this are mapped to white pixels.</param>
	internal static BitmapSource Binarize(BitmapSource photo, byte[] gray, int threshold, int border,
		CancellationToken cancellation = default)
	{
		int width = photo.PixelWidth;
		int height = photo.PixelHeight;

		// Each 1bpp row is padded to whole bytes. For example, a width of 10 needs 2 bytes.
		int stride = (width + 7) / 8;
		byte[] bits = new byte[stride * height];
		for (int y = 0; y < height; y++)
		{
			// Cancellation is checked once per row.
			cancellation.ThrowIfCancellationRequested();
			for (int x = 0; x < width; x++)
			{
				// The explicit 255 test keeps pure white pixels white even when the threshold is
				// 255.
				if (x < border || y < border || x >= width - border || y >= height - border ||
					gray[y * width + x] > threshold || gray[y * width + x] == byte.MaxValue)
				{
					// Most significant bit first within the byte.
					bits[y * stride + (x >> 3)] |= (byte)(0x80 >> (x & 7));
				}
			}
		}
		BitmapSource binary = BitmapSource.Create(width, height, photo.DpiX, photo.DpiY, PixelFormats.BlackWhite,
			null, bits, stride);
		// Freezing lets the bitmap be used from threads other than the one that created it.
		binary.Freeze();
		return binary;
	}
}
