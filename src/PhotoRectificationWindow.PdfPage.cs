using System.IO;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Renders one page of a PDF with the Windows PDF renderer (PDFsharp writes PDFs but cannot
    /// rasterise them). A file with several pages asks for the page. The page size in millimetres
    /// becomes the reference; null means the page choice was cancelled.
    /// </summary>
    private async Task<(BitmapSource Photo, double WidthMm, double HeightMm)?> ReadPdfPage(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        var document = await PdfDocument.LoadFromFileAsync(file);
        if (document.PageCount == 0)
            throw new InvalidDataException("Die PDF-Datei enthält keine Seite.");
        if ((document.PageCount == 1 ? 1 : SelectPdfPage(document.PageCount)) is not uint number)
            return null;
        using var page = document.GetPage(number - 1);
        // The page size comes in device-independent units of 1/96 inch; the page is rendered at
        // 300 dpi so thin outlines stay recognisable.
        const double RenderDpi = 300;
        var widthMm = page.Size.Width * 25.4 / 96;
        var heightMm = page.Size.Height * 25.4 / 96;
        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * RenderDpi / 96)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * RenderDpi / 96))
        });
        stream.Seek(0);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream now, so the stream can be disposed afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream.AsStreamForRead();
        bitmap.EndInit();
        bitmap.Freeze();
        return (bitmap, widthMm, heightMm);
    }
}
