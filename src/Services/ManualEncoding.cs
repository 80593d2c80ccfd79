using System.IO;
using System.Text;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Picks the text encoding of an ASCII DXF by its bytes: DXF 2007 and later (and LibreCAD) write
/// UTF-8, older drawings the ANSI code page, which Latin-1 reads byte for byte.
/// </summary>
internal static class ManualEncoding
{
    /// <summary>
    /// UTF-8 when the stream decodes as strict UTF-8 from its current position (a byte order mark
    /// included), otherwise Latin-1. The stream is left where it was.
    /// </summary>
    internal static Encoding Decoding(Stream stream)
    {
        var start = stream.Position;
        try
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
            try
            {
                new UTF8Encoding(false, true).GetCharCount(bytes);
                return Encoding.UTF8;
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Latin1;
            }
        }
        finally
        {
            stream.Position = start;
        }
    }
}
