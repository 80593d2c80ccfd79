using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Builds and traces the 1-bit images that are handed to Potrace.
/// </summary>
internal static class MonochromePhotoExport
{
    internal static BitmapSource Scale2x(BitmapSource source)
    {
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        // 1-bit rows are padded to whole bytes; a width of 10 gives a stride of 2.
        var sourceStride = (width + 7) / 8;
        var pixels = new byte[sourceStride * height];
        source.CopyPixels(pixels, sourceStride, 0);

        var outputWidth = width * 2;
        var outputHeight = height * 2;
        var outputStride = (outputWidth + 7) / 8;
        var output = new byte[outputStride * outputHeight];

        bool IsWhite(int x, int y) => (pixels[y * sourceStride + (x / 8)] & (0x80 >> (x % 8))) != 0;
        void WriteWhite(int x, int y, bool white)
        {
            if (white)
                output[y * outputStride + x / 8] |= (byte)(0x80 >> (x % 8));
        }

        for (var y = 0; y < height; y++)
        {
            var above = Math.Max(0, y - 1);
            var below = Math.Min(height - 1, y + 1);
            for (var x = 0; x < width; x++)
            {
                var current = IsWhite(x, y);
                var top = IsWhite(x, above);
                var bottom = IsWhite(x, below);
                var left = IsWhite(Math.Max(0, x - 1), y);
                var right = IsWhite(Math.Min(width - 1, x + 1), y);
                // A corner pixel shows a colour change both vertically and horizontally; its
                // sub-pixels take the neighbour's colour where two adjacent neighbours agree,
                // which rounds off stair steps.
                var edge = top != bottom && left != right;

                WriteWhite(2 * x, 2 * y, edge && left == top ? left : current);
                WriteWhite(2 * x + 1, 2 * y, edge && top == right ? right : current);
                WriteWhite(2 * x, 2 * y + 1, edge && left == bottom ? left : current);
                WriteWhite(2 * x + 1, 2 * y + 1, edge && bottom == right ? right : current);
            }
        }

        // Doubling the DPI keeps the physical size the same at twice the pixel count.
        var image = BitmapSource.Create(
            outputWidth,
            outputHeight,
            source.DpiX * 2,
            source.DpiY * 2,
            System.Windows.Media.PixelFormats.BlackWhite,
            null,
            RefineRasterEdges(output, outputWidth, outputHeight, outputStride),
            outputStride);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Smooths single-pixel jags after scaling; border pixels are left unchanged, and each pixel is
    /// decided from the unmodified input.
    /// </summary>
    private static byte[] RefineRasterEdges(byte[] pixels, int width, int height, int stride)
    {
        bool White(int x, int y) => (pixels[y * stride + (x / 8)] & (0x80 >> (x % 8))) != 0;
        int CountMatches(bool center, bool a, bool b, bool c, bool d)
            => (a == center ? 1 : 0)
             + (b == center ? 1 : 0)
             + (c == center ? 1 : 0)
             + (d == center ? 1 : 0);

        var result = (byte[])pixels.Clone();
        for (var y = 1; y < height - 1; y++)
        {
            for (var x = 1; x < width - 1; x++)
            {
                var current = White(x, y);
                var orthogonalWhite = new[]
                {
                    White(x, y - 1), White(x, y + 1), White(x - 1, y), White(x + 1, y)
                };
                if (orthogonalWhite[0] == current && orthogonalWhite[1] == current
                    && orthogonalWhite[2] == current && orthogonalWhite[3] == current)
                {
                    continue;
                }
                var diagonalWhite = new[]
                {
                    White(x - 1, y - 1), White(x + 1, y - 1), White(x - 1, y + 1), White(x + 1, y + 1)
                };
                var orthogonalScore = CountMatches(current, orthogonalWhite[0], orthogonalWhite[1], orthogonalWhite[2], orthogonalWhite[3]);
                var diagonalScore = CountMatches(current, diagonalWhite[0], diagonalWhite[1], diagonalWhite[2], diagonalWhite[3]);
                var vertical = orthogonalWhite[0] != orthogonalWhite[1] && orthogonalWhite[2] != orthogonalWhite[3];
                var diagonal = orthogonalWhite[0] == current
                    ? orthogonalWhite[2] == current ? diagonalWhite[0] : diagonalWhite[1]
                    : orthogonalWhite[2] == current ? diagonalWhite[2] : diagonalWhite[3];
                bool target;

                if (vertical && diagonalScore == 1 && diagonal == current)
                {
                    target = !current;
                }
                else if (orthogonalScore == 1 && diagonalScore == 2)
                {
                    target = !current;
                }
                else
                {
                    var support = orthogonalScore + diagonalScore + 1;
                    if (!vertical || support != 4 && support != 5)
                        continue;
                    // Ambiguous pixels follow a checkerboard so that neither colour wins across a
                    // whole edge.
                    target = ((x + y) & 1) == 0;
                }

                var offset = y * stride + (x / 8);
                var mask = (byte)(0x80 >> (x % 8));
                if (target)
                    result[offset] |= mask;
                else
                    result[offset] &= (byte)~mask;
            }
        }
        return result;
    }

    internal static async Task<string> TraceSvg(byte[] pixels, int width, int height, string potrace)
    {
        var padded = (width + 7) / 8;
        var bitmap = new byte[padded * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Non-zero input bytes stay white; zero becomes a set PBM bit, which is black.
                if (pixels[y * width + x] != 0)
                    continue;
                var mask = (byte)(0x80 >> (x % 8));
                bitmap[y * padded + x / 8] |= mask;
            }
        }

        var startInfo = new ProcessStartInfo(potrace)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Arguments go through ArgumentList so no quoting is needed; the final "-" entries send
        // output to stdout and read input from stdin.
        foreach (var argument in new[]
        {
            "--svg", "--resolution", "72", "--unit", "10", "--turdsize", "0",
            "--alphamax", "1", "--opttolerance", "0.2", "--output", "-", "-"
        })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new IOException("Potrace konnte nicht gestartet werden.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var token = timeout.Token;
        // Both streams are read before the input is written, so a full pipe buffer cannot stall
        // Potrace.
        var outputTask = process.StandardOutput.ReadToEndAsync(token);
        var errorTask = process.StandardError.ReadToEndAsync(token);
        try
        {
            try
            {
                // Disposing the input stream closes stdin, which lets Potrace see the end of the
                // image.
                await using var input = process.StandardInput.BaseStream;
                // Binary PBM (P4) header, written with invariant formatting.
                await input.WriteAsync(System.Text.Encoding.ASCII.GetBytes(FormattableString.Invariant($"P4\n{width} {height}\n")), token);
                await input.WriteAsync(bitmap, token);
            }
            catch (IOException) when (process.HasExited)
            {
            }
            await process.WaitForExitAsync(token);
            var svg = await outputTask;
            var error = await errorTask;
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(svg))
                throw new IOException(string.IsNullOrWhiteSpace(error) ? "Potrace hat kein SVG erzeugt." : error.Trim());
            return svg;
        }
        catch (OperationCanceledException timeoutException)
        {
            // On timeout, the process is killed only if it is still running.
            if (!process.HasExited)
                process.Kill();
            throw new TimeoutException("Potrace hat die Zeitgrenze überschritten.", timeoutException);
        }
    }
}
