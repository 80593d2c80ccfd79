using System.IO;
using System.Windows.Input;

namespace ShadowBoardDesigner;

/// <summary>Cursors for drawing on the board, built in memory as .cur images.</summary>
internal static class DrawingCursors
{
    /// <summary>
    /// A thin grey crosshair with an open centre, so the point under the cursor stays visible;
    /// the hot spot is the centre of the 32 × 32 image.
    /// </summary>
    internal static Cursor SubtleCrosshair { get; } = CreateCrosshair();

    private static Cursor CreateCrosshair()
    {
        const int size = 32, centre = 16, gap = 3, arm = 11;
        var pixels = new uint[size * size];
        for (int offset = gap; offset <= arm; offset++)
        {
            foreach (var (x, y) in new[] { (centre + offset, centre), (centre - offset, centre), (centre, centre + offset), (centre, centre - offset) })
                pixels[y * size + x] = 0xC0505050;
        }
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
        {
            int maskStride = size / 8;
            int imageBytes = 40 + size * size * 4 + maskStride * size;
            // ICONDIR: reserved, type 2 (cursor), one image.
            writer.Write((short)0); writer.Write((short)2); writer.Write((short)1);
            // ICONDIRENTRY: size, no palette, hot spot, image length and offset.
            writer.Write((byte)size); writer.Write((byte)size); writer.Write((byte)0); writer.Write((byte)0);
            writer.Write((short)centre); writer.Write((short)centre);
            writer.Write(imageBytes); writer.Write(6 + 16);
            // BITMAPINFOHEADER: the height counts the colour image and the mask.
            writer.Write(40); writer.Write(size); writer.Write(size * 2);
            writer.Write((short)1); writer.Write((short)32); writer.Write(0);
            writer.Write(size * size * 4); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
            // Rows are stored bottom-up; the alpha channel carries the transparency, so the mask
            // stays empty.
            for (int y = size - 1; y >= 0; y--)
                for (int x = 0; x < size; x++)
                    writer.Write(pixels[y * size + x]);
            writer.Write(new byte[maskStride * size]);
        }
        stream.Position = 0;
        return new Cursor(stream);
    }
}
