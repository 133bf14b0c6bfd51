/*
 * Renders the title and Markdown through the app's own MarkdownView in print mode, lays it out
 * once at content width, then walks its top-level blocks to choose the vertical offsets where
 * pages begin. Each offset becomes one PDF page. The single laid-out host is moved into a clipped
 * Canvas shifted up by that offset, wrapped in a white A4 sheet with margins, scaled from CSS
 * pixels to points and drawn onto the Skia PDF canvas. A footer with the title and page count is
 * then drawn on each page. The finished document is collected in a memory stream and returned as
 * bytes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Skia.Helpers;
using Avalonia.Threading;
using SkiaSharp;
using ViseNotes.App.Views;

namespace ViseNotes.App.Services;

/// <summary>PDF-Export: dieselbe Markdown-Darstellung wie in der App in ein A4-PDF mit
/// Seitenzahlen — gerendert über den Avalonia.Skia-Pfad. Der Inhalt wird in Seiten-Streifen
/// geschnitten, möglichst vor einem Block, der nicht mehr auf die Seite passt.</summary>
public static class PdfExport
{
    // A4 in CSS-Pixeln bei 96 dpi (210×297 mm) und der daraus abgeleitete Maßstab
    const double PageW = 793.7, PageH = 1122.5, Margin = 68, Footer = 28;
    /// <summary>
    /// 72 pt per inch over 96 px per inch; an A4 width of 793.7 px becomes about 595.3 pt.
    /// </summary>
    const double Pt = 0.75;      // CSS px → PDF pt

    public static async Task<byte[]> ExportAsync(string title, string markdown, Func<string, string?> resolveImage)
    {
        // With a 68 px margin on each side this is 657.7 px wide, and the usable height is 1122.5
        // − 136 − 28 = 958.5 px per page.
        var contentW = PageW - 2 * Margin;
        var limit = PageH - 2 * Margin - Footer;

        // Newlines in the title are replaced so the "# " prefix turns the whole title into a
        // single first-level heading line.
        var doc = new MarkdownView(print: true)
        {
            BaseSize = 14.5, ResolveImage = resolveImage, Width = contentW,
            Source = "# " + title.Replace("\n", " ") + "\n\n" + markdown,
        };
        var host = new Border { Child = doc, Width = contentW, Background = Brushes.White };
        // Measuring with unbounded height gives the document its full natural height, and Arrange
        // fixes each child's Bounds, which the page-cut loop reads.
        host.Measure(new Size(contentW, double.PositiveInfinity));
        host.Arrange(new Rect(0, 0, contentW, host.DesiredSize.Height));
        // At least 1 so that empty content still yields one page of positive height.
        var total = Math.Max(1, host.DesiredSize.Height);

        // Seitenschnitte: Trennlinie nach jedem vollständigen Block, der noch in die Seite passt
        var starts = new List<double> { 0 };
        // acc is the start offset of the page currently being filled.
        var acc = 0.0;
        foreach (Control c in doc.Children)
        {
            var top = c.Bounds;
            // A block may need several cuts, so this repeats until its bottom lies within limit of
            // the current page start.
            while (top.Bottom - acc > limit)
            {
                // A block that starts below the page start and fits on one page is pushed whole to
                // the next page. The cut goes just above it, raised by up to 8 px of its top
                // margin. Example: acc 0, a block at 900–1000 with top margin 12 gives a cut at
                // 892, and the next pass ends because 1000 − 892 ≤ 958.5.
                double cut = top.Top > acc + 1 && top.Height <= limit
                    ? top.Top - Math.Min(8, c.Margin.Top)   // oberhalb des Blocks umbrechen
                    : acc + limit;                          // zu langer Block: hart umbrechen
                // Forces progress when the cut would not move past the current start, which would
                // otherwise loop forever.
                if (cut <= acc + 1) cut = acc + limit;
                acc = cut;
                starts.Add(acc);
            }
        }
        // Drops a final page that would be less than 1 px tall.
        if (total - starts[^1] < 1 && starts.Count > 1) starts.RemoveAt(starts.Count - 1);

        using var ms = new MemoryStream();
        var meta = new SKDocumentPdfMetadata
        {
            Title = title, Creator = "ViseNotes", Producer = "ViseNotes (GalvoVel)",
            Creation = DateTime.Now, Modified = DateTime.Now,
            RasterDpi = SKDocumentPdfMetadata.DefaultRasterDpi, EncodingQuality = SKDocumentPdfMetadata.DefaultEncodingQuality,
        };
        // The PDF is written into ms and only complete after Close, so ToArray must come after
        // this block.
        using (var pdfDoc = SKDocument.CreatePdf(ms, meta))
        using (var footPaint = new SKPaint { Color = new SKColor(122, 133, 154), IsAntialias = true })
        using (var footFont = new SKFont(SKTypeface.Default, 11))
        {
            for (var i = 0; i < starts.Count; i++)
            {
                var from = starts[i];
                // The last page runs to the end of the content.
                var to = i + 1 < starts.Count ? starts[i + 1] : total;
                var canvas = pdfDoc.BeginPage((float)(PageW * Pt), (float)(PageH * Pt));

                // nur den Ausschnitt [from,to) verschieben und rendern (Canvas beschneidet darüber/darunter)
                if (host.Parent is Canvas p) p.Children.Remove(host);
                var slice = new Canvas { Width = contentW, Height = to - from, ClipToBounds = true };
                // The negative offset moves content position `from` to the top of the slice, and
                // ClipToBounds hides everything outside [from, to).
                Canvas.SetTop(host, -from);
                slice.Children.Add(host);
                var paper = new Border
                {
                    Width = PageW, Height = PageH, Background = Brushes.White, Padding = new Thickness(Margin),
                    Child = new Border { Child = slice, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left },
                };
                // The layout transform shrinks the 96-dpi sheet so it fills a page sized in
                // points.
                var scaled = new LayoutTransformControl { Child = paper, LayoutTransform = new ScaleTransform(Pt, Pt) };
                var rect = new Size(PageW * Pt, PageH * Pt);
                scaled.Measure(rect);
                scaled.Arrange(new Rect(rect));
                canvas.Save();
                await DrawingContextHelper.RenderAsync(canvas, scaled, new Rect(rect), new Vector(96, 96));
                canvas.Restore();

                // Seitenzahl in der Fußzeile
                canvas.Save();
                // Scaling lets the footer use CSS-pixel coordinates. Its baseline at 1122.5 − 34 =
                // 1088.5 px lands at about 816 pt.
                canvas.Scale((float)Pt);
                var label = $"{title}  ·  Seite {i + 1} von {starts.Count}";
                canvas.DrawText(label, (float)Margin, (float)(PageH - Margin / 2), footFont, footPaint);
                canvas.Restore();
                pdfDoc.EndPage();
            }
            pdfDoc.Close();
        }
        return ms.ToArray();
    }
}
