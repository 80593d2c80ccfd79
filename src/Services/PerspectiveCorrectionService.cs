using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

/// <summary>Rectifies a photo of a board against four measured interior corners.</summary>
public static class PerspectiveCorrectionService
{
    public static RectifiedPhoto Rectify(BitmapSource source, IReadOnlyList<Point> corners, double widthMm, double heightMm)
    {
        if (corners.Count != 4 || !double.IsFinite(widthMm) || !double.IsFinite(heightMm) || widthMm <= 0 || heightMm <= 0 || widthMm > 10000 || heightMm > 10000)
            throw new ArgumentException("Vier Rahmenecken und gültige positive Innenmaße bis 10000 mm sind erforderlich.");
        double area = 0;
        for (int i = 0; i < 4; i++)
        {
            var u = corners[i]; var v = corners[(i + 1) % 4]; var w = corners[(i + 2) % 4];
            if (!double.IsFinite(u.X) || !double.IsFinite(u.Y) || u.X < 0 || u.Y < 0 || u.X >= source.PixelWidth || u.Y >= source.PixelHeight)
                throw new ArgumentException("Rahmenecken müssen innerhalb des Originalfotos liegen.");
            // In WPF's y-down coordinates, a positive cross product at every corner means the
            // corners run clockwise on screen and the frame is strictly convex. A limit of 1
            // rather than 0 also rejects nearly collinear corners.
            if (Vector.CrossProduct(v - u, w - v) <= 1) throw new ArgumentException("Innenecken im Uhrzeigersinn wählen: oben links, oben rechts, unten rechts, unten links. Der Rahmen darf sich nicht kreuzen.");
            // This shoelace sum is twice the enclosed pixel area.
            area += u.X * v.Y - v.X * u.Y;
        }
        // Because the sum is doubled, the limit is 0.1% of the photo. For example, a 4000×3000
        // photo needs at least 12000 px² inside the frame.
        if (area < source.PixelWidth * source.PixelHeight * 0.002) throw new ArgumentException("Die gewählte Referenzfläche ist zu klein.");
        double top = (corners[1] - corners[0]).Length, bottom = (corners[2] - corners[3]).Length, left = (corners[3] - corners[0]).Length, right = (corners[2] - corners[1]).Length;
        // Each scale averages the pixel lengths of the two opposite edges that span that real
        // dimension.
        double xScale = ((top + bottom) / 2) / widthMm, yScale = ((left + right) / 2) / heightMm;
        // This keeps the finer of the two measured scales, capped at 300 dpi (about 11.81 px/mm)
        // and at 3999 px along the longer side. For example, a 2000 mm width caps the scale at
        // 1.9995 px/mm, giving ceil(3999)+1 = 4000 px.
        double pixelsPerMm = Math.Min(Math.Max(xScale, yScale), Math.Min(300.0 / 25.4, 3999.0 / Math.Max(widthMm, heightMm)));
        // The +1 keeps a pixel on the far edge at exactly widthMm or heightMm.
        int outputWidth = Math.Min(4000, (int)Math.Ceiling(widthMm * pixelsPerMm) + 1), outputHeight = Math.Min(4000, (int)Math.Ceiling(heightMm * pixelsPerMm) + 1);
        if (outputWidth < 2 || outputHeight < 2) throw new ArgumentException("Die Referenz ergibt eine zu geringe Bildauflösung.");
        var target = new[] { new Point(0, 0), new Point(widthMm, 0), new Point(widthMm, heightMm), new Point(0, heightMm) };
        // This solves for the homography from millimetres to source pixels with the ninth
        // coefficient fixed at 1. That leaves 8 unknowns, and each corner adds two equations.
        // Column 8 is the right-hand side.
        var system = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            double x = target[i].X, y = target[i].Y, u = corners[i].X, v = corners[i].Y;
            int r = i * 2;
            system[r, 0] = x; system[r, 1] = y; system[r, 2] = 1; system[r, 6] = -u * x; system[r, 7] = -u * y; system[r, 8] = u;
            system[r + 1, 3] = x; system[r + 1, 4] = y; system[r + 1, 5] = 1; system[r + 1, 6] = -v * x; system[r + 1, 7] = -v * y; system[r + 1, 8] = v;
        }
        // Gauss-Jordan elimination with partial pivoting. Afterwards the left 8×8 block is the
        // identity and column 8 holds the coefficients.
        for (int column = 0; column < 8; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < 8; row++) if (Math.Abs(system[row, column]) > Math.Abs(system[pivot, column])) pivot = row;
            if (Math.Abs(system[pivot, column]) < 1e-10) throw new ArgumentException("Rahmenecken ergeben keine eindeutige Perspektivkorrektur.");
            for (int item = column; item < 9; item++) (system[column, item], system[pivot, item]) = (system[pivot, item], system[column, item]);
            double factor = system[column, column];
            for (int item = column; item < 9; item++) system[column, item] /= factor;
            for (int row = 0; row < 8; row++)
                if (row != column) { double amount = system[row, column]; for (int item = column; item < 9; item++) system[row, item] -= amount * system[column, item]; }
        }
        double[] destinationToSource = [.. Enumerable.Range(0, 8).Select(index => system[index, 8])];
        // Converting to Bgra32 gives a fixed 4 bytes per pixel, so the stride below needs no
        // padding.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int sourceStride = converted.PixelWidth * 4;
        var sourcePixels = new byte[sourceStride * converted.PixelHeight];
        converted.CopyPixels(sourcePixels, sourceStride, 0);
        var targetPixels = new byte[outputWidth * outputHeight * 4];
        for (int destinationY = 0; destinationY < outputHeight; destinationY++)
        {
            for (int destinationX = 0; destinationX < outputWidth; destinationX++)
            {
                // Output pixels are mapped back through millimetres so the pixel scale and the
                // homography stay separate.
                double mmX = destinationX / pixelsPerMm, mmY = destinationY / pixelsPerMm;
                double denominator = destinationToSource[6] * mmX + destinationToSource[7] * mmY + 1;
                double sourceX = (destinationToSource[0] * mmX + destinationToSource[1] * mmY + destinationToSource[2]) / denominator;
                double sourceY = (destinationToSource[3] * mmX + destinationToSource[4] * mmY + destinationToSource[5]) / denominator;
                int t = (destinationY * outputWidth + destinationX) * 4;
                // Bilinear sampling reads the pixel to the right and below, so the last source row
                // and column count as outside. Anything outside is filled opaque white.
                if (!double.IsFinite(sourceX) || !double.IsFinite(sourceY) || sourceX < 0 || sourceY < 0 || sourceX >= converted.PixelWidth - 1 || sourceY >= converted.PixelHeight - 1)
                { targetPixels[t] = targetPixels[t + 1] = targetPixels[t + 2] = 255; targetPixels[t + 3] = 255; continue; }
                int sx = (int)sourceX, sy = (int)sourceY;
                double fx = sourceX - sx, fy = sourceY - sy;
                for (int channel = 0; channel < 3; channel++)
                {
                    double topValue = sourcePixels[sy * sourceStride + sx * 4 + channel] * (1 - fx) + sourcePixels[sy * sourceStride + (sx + 1) * 4 + channel] * fx;
                    double bottomValue = sourcePixels[(sy + 1) * sourceStride + sx * 4 + channel] * (1 - fx) + sourcePixels[(sy + 1) * sourceStride + (sx + 1) * 4 + channel] * fx;
                    targetPixels[t + channel] = (byte)Math.Clamp(Math.Round(topValue * (1 - fy) + bottomValue * fy), 0, 255);
                }
                targetPixels[t + 3] = 255;
            }
        }
        // Setting the DPI to the chosen scale makes one WPF unit map to a known physical size.
        double outputDpi = pixelsPerMm * 25.4;
        var rectified = BitmapSource.Create(outputWidth, outputHeight, outputDpi, outputDpi, PixelFormats.Bgra32, null, targetPixels, outputWidth * 4);
        rectified.Freeze();
        // Returns the millimetres per output pixel and the board rectangle in output pixels.
        return new RectifiedPhoto(rectified, 1 / pixelsPerMm, new Rect(0, 0, widthMm * pixelsPerMm, heightMm * pixelsPerMm));
    }
}
