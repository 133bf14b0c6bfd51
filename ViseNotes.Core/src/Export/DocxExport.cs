/*
 * Converts a Markdown note into a Word document written to a stream: Write creates the package,
 * registers paragraph styles and two numbering definitions, adds the title, and then hands the
 * parsed blocks to AppendBlocks. AppendBlocks turns each block into paragraphs, tables or pictures
 * through Inline, Table and Image. It refers to the style ids from AddStyles and the numbering ids
 * from AddNumbering by their literal names and numbers, so those must stay in step. An image
 * counter passed by reference gives each embedded picture its own drawing id, including pictures
 * inside quotes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ViseNotes.Core.Markdown;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace ViseNotes.Core.Export
{
    public static class DocxExport
    {
        /// <summary>
        /// The package is saved into output when the using declaration disposes the document at the
        /// end of the method, so the package properties set last are still included. When loadImage
        /// is omitted or returns null for a URL, that image becomes a text placeholder.
        /// </summary>
        public static void Write(Stream output, string title, string markdown, Func<string, (byte[] Data, int Width, int Height)?>? loadImage = null)
        {
            using var document = WordprocessingDocument.Create(output, WordprocessingDocumentType.Document);
            var main = document.AddMainDocumentPart();
            main.Document = new Document(new Body());
            AddStyles(main);
            AddNumbering(main);
            var body = main.Document.Body!;
            body.Append(Para(title, "Title"));
            var imageId = 1U;
            AppendBlocks(main, body, Md.Parse(markdown), loadImage, ref imageId, false);
            // Section properties are appended after all content because the schema expects them as
            // the last child of the body.
            body.Append(new SectionProperties(new PageSize { Width = 11906, Height = 16838 },
                new PageMargin { Top = 1134, Bottom = 1134, Left = 1247, Right = 1247, Header = 708, Footer = 708, Gutter = 0 }));
            document.PackageProperties.Title = title;
            document.PackageProperties.Creator = "ViseNotes";
            document.PackageProperties.Created = DateTime.UtcNow;
        }

        /// <summary>
        /// The quote flag only changes which style plain paragraphs get. The imageId reference lets
        /// nested calls keep counting, so ids stay distinct across recursion.
        /// </summary>
        private static void AppendBlocks(MainDocumentPart main, Body body, List<MdBlock> blocks,
            Func<string, (byte[] Data, int Width, int Height)?>? loadImage, ref uint imageId, bool quote)
        {
            foreach (var block in blocks)
            {
                switch (block.Kind)
                {
                    case BlockKind.Paragraph:
                        body.Append(Inline(block.Text.Replace("  \n", "\u2028").Replace("\n", " "), quote ? "Quote" : null));
                        break;
                    case BlockKind.Heading:
                        // Levels deeper than 3 share Heading3, because only three heading styles
                        // are defined; level 5 maps to "Heading3".
                        body.Append(Inline(block.Text, "Heading" + Math.Min(3, block.Level)));
                        break;
                    case BlockKind.Bullet:
                    case BlockKind.Numbered:
                        var item = Inline(block.Text, "ListParagraph");
                        item.ParagraphProperties ??= new ParagraphProperties();
                        // Numbering id 2 is the numbered list and id 1 the bullet list, matching
                        // the instances in AddNumbering. The level is capped at 8 because
                        // DefineList defines levels 0 to 8 only.
                        item.ParagraphProperties.Append(new NumberingProperties(
                            new NumberingLevelReference { Val = Math.Min(8, block.Level) },
                            new NumberingId { Val = block.Kind == BlockKind.Numbered ? 2 : 1 }));
                        body.Append(item);
                        break;
                    case BlockKind.Task:
                        // Tasks use no numbering and show a checkbox character instead. Inline
                        // always creates ParagraphProperties, so they are present here. The left
                        // indent of 360 × (level + 1) matches the list levels' left indent, so
                        // level 0 gets 360 and level 2 gets 1080.
                        var task = Inline((block.Done ? "☑ " : "☐ ") + block.Text, "ListParagraph");
                        task.ParagraphProperties!.Append(new Indentation { Left = (360 * (block.Level + 1)).ToString() });
                        body.Append(task);
                        break;
                    case BlockKind.Quote:
                        // The quote's inner text is parsed again as Markdown and appended with the
                        // quote flag set, so its paragraphs get the Quote style and a nested quote
                        // recurses once more.
                        AppendBlocks(main, body, Md.Parse(block.Text), loadImage, ref imageId, true);
                        break;
                    case BlockKind.Code:
                        // Each code line becomes its own Code-styled paragraph, and preserved
                        // spacing keeps indentation. A fenced block ending in a newline therefore
                        // produces a final empty paragraph.
                        foreach (var line in block.Text.Split('\n'))
                            body.Append(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Code" }),
                                new Run(new DocumentFormat.OpenXml.Wordprocessing.Text(line) { Space = SpaceProcessingModeValues.Preserve })));
                        break;
                    case BlockKind.Rule:
                        body.Append(new Paragraph(new ParagraphProperties(new ParagraphBorders(
                            new BottomBorder { Val = BorderValues.Single, Size = 8, Color = "9AABC7", Space = 1 }))));
                        break;
                    case BlockKind.Table:
                        body.Append(Table(block));
                        break;
                    case BlockKind.Image:
                        // The counter is advanced only when a picture is actually embedded. The
                        // placeholder uses the block's text rather than its URL.
                        var data = loadImage?.Invoke(block.Url);
                        if (data != null)
                            body.Append(Image(main, data.Value.Data, data.Value.Width, data.Value.Height, block.Url, imageId++));
                        else
                            body.Append(Inline("[Bild: " + block.Text + "]", null));
                        break;
                }
            }
        }

        private static Paragraph Para(string text, string style)
        {
            return new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = style }),
                new Run(new DocumentFormat.OpenXml.Wordprocessing.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        }

        /// <summary>
        /// Every returned paragraph has a ParagraphProperties element, even without a style, and
        /// callers rely on this when they append indentation or justification to it. Each inline
        /// span from Md.Inline becomes one run.
        /// </summary>
        private static Paragraph Inline(string text, string? style)
        {
            var p = new Paragraph();
            p.ParagraphProperties = new ParagraphProperties();
            if (style != null) p.ParagraphProperties.Append(new ParagraphStyleId { Val = style });
            foreach (var span in Md.Inline(text))
            {
                var props = new RunProperties();
                // The typed properties keep the schema's order and one element of each kind,
                // whatever styles a span combines (bold code, a date in bold text).
                if (span.Style.HasFlag(InlineStyle.Bold)) props.Bold = new Bold();
                if (span.Style.HasFlag(InlineStyle.Italic)) props.Italic = new Italic();
                if (span.Style.HasFlag(InlineStyle.Strike)) props.Strike = new Strike();
                if (span.Style.HasFlag(InlineStyle.Code))
                {
                    props.RunFonts = new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" };
                    props.Shading = new Shading { Val = ShadingPatternValues.Clear, Fill = "EEF2F7" };
                }
                // Color is a single property, so a later assignment replaces an earlier one. A
                // span that is both a tag and a date ends up with the date color and bold.
                if (span.Style.HasFlag(InlineStyle.Link) || span.Style.HasFlag(InlineStyle.WikiLink))
                {
                    props.Color = new Color { Val = "0B7A8C" };
                    props.Underline = new Underline { Val = UnderlineValues.Single };
                }
                if (span.Style.HasFlag(InlineStyle.Tag))
                    props.Color = new Color { Val = "6A3FE0" };
                if (span.Style.HasFlag(InlineStyle.Date))
                {
                    props.Color = new Color { Val = "00838F" };
                    props.Bold = new Bold();
                }
                if (span.Style.HasFlag(InlineStyle.Highlight))
                    props.Highlight = new Highlight { Val = HighlightColorValues.Yellow };
                // U+2028 characters left by the paragraph case split the span's text into pieces
                // joined by Break elements, giving line breaks inside one run.
                var lines = span.Text.Split('\u2028');
                var run = new Run();
                // A run gets run properties only when at least one style was set, so plain text
                // carries no empty properties element.
                if (props.HasChildren) run.Append(props);
                for (var i = 0; i < lines.Length; i++)
                {
                    if (i > 0) run.Append(new Break());
                    run.Append(new DocumentFormat.OpenXml.Wordprocessing.Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
                }
                p.Append(run);
            }
            return p;
        }

        /// <summary>
        /// Expects at least one row, because the grid is sized from the first row. Align needs an
        /// entry for every column index used by any row.
        /// </summary>
        private static DocumentFormat.OpenXml.Wordprocessing.Table Table(MdBlock b)
        {
            var tableProperties = new TableProperties(new TableStyle { Val = "TableGrid" },
                new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4, Color = "CFD7E3" },
                    new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "CFD7E3" },
                    new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "CFD7E3" },
                    new RightBorder { Val = BorderValues.Single, Size = 4, Color = "CFD7E3" },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "CFD7E3" },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "CFD7E3" }));
            var table = new DocumentFormat.OpenXml.Wordprocessing.Table(tableProperties);
            var grid = new TableGrid();
            // The fixed total of 9000 is divided evenly, so three columns get 3000 each. Math.Max
            // only protects against dividing by zero for a first row without cells.
            foreach (var _ in b.Rows[0]) grid.Append(new GridColumn { Width = (9000 / Math.Max(1, b.Rows[0].Count)).ToString() });
            table.Append(grid);
            for (var r = 0; r < b.Rows.Count; r++)
            {
                var row = new TableRow();
                for (var c = 0; c < b.Rows[r].Count; c++)
                {
                    var cell = Inline(b.Rows[r][c], null);
                    // Alignment code 0 centers the cell, 1 right-aligns it, and any other value
                    // left-aligns it.
                    cell.ParagraphProperties!.Append(new Justification { Val = b.Align[c] == 0 ? JustificationValues.Center : b.Align[c] == 1 ? JustificationValues.Right : JustificationValues.Left });
                    // The first row is the header. Every run in it is made bold, and existing run
                    // properties from inline styling are reused rather than replaced.
                    if (r == 0)
                    {
                        foreach (var run in cell.Elements<Run>())
                            (run.RunProperties ??= new RunProperties()).Bold = new Bold();
                    }
                    var td = new TableCell(cell);
                    if (r == 0)
                        td.PrependChild(new TableCellProperties(new Shading { Val = ShadingPatternValues.Clear, Fill = "EEF2F7" }));
                    row.Append(td);
                }
                table.Append(row);
            }
            return table;
        }

        /// <summary>
        /// Embeds the bytes as an image part and returns a paragraph holding one inline drawing
        /// sized from the given pixel dimensions.
        /// </summary>
        private static Paragraph Image(MainDocumentPart main, byte[] data, int width, int height, string name, uint id)
        {
            // The part type comes only from the name's extension, and any unrecognised or missing
            // extension is stored as JPEG.
            var type = Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".png" => ImagePartType.Png,
                ".gif" => ImagePartType.Gif,
                ".bmp" => ImagePartType.Bmp,
                _ => ImagePartType.Jpeg
            };
            var part = main.AddImagePart(type);
            using (var stream = new MemoryStream(data)) part.FeedData(stream);
            // The relationship id links the blip below to the image part just added.
            var relationshipId = main.GetIdOfPart(part);
            // Each pixel is 9525 EMU, and a zero or negative dimension is raised to one pixel.
            var emuWidth = Math.Max(1, width) * 9525L;
            var emuHeight = Math.Max(1, height) * 9525L;
            // Wide images are scaled down to 5,760,000 EMU while keeping their aspect ratio. A
            // 1000 × 500 pixel image gives 9,525,000 × 4,762,500 EMU, which becomes 5,760,000 ×
            // 2,880,000.
            if (emuWidth > 5760000)
            {
                emuHeight = emuHeight * 5760000 / emuWidth;
                emuWidth = 5760000;
            }
            var inline = new DW.Inline(
                new DW.Extent { Cx = emuWidth, Cy = emuHeight },
                new DW.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
                new DW.DocProperties { Id = id, Name = "Bild " + id },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(new A.GraphicData(new PIC.Picture(
                    new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = id, Name = Path.GetFileName(name) }, new PIC.NonVisualPictureDrawingProperties()),
                    new PIC.BlipFill(new A.Blip { Embed = relationshipId }, new A.Stretch(new A.FillRectangle())),
                    new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = emuWidth, Cy = emuHeight }), new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                DistanceFromTop = 0,
                DistanceFromBottom = 0,
                DistanceFromLeft = 0,
                DistanceFromRight = 0
            };
            return new Paragraph(new Run(new Drawing(inline)));
        }

        /// <summary>
        /// Defines the document defaults, the Normal style and every paragraph style id that
        /// AppendBlocks and Write refer to. All styles except Normal are based on Normal.
        /// </summary>
        private static void AddStyles(MainDocumentPart main)
        {
            var styles = main.AddNewPart<StyleDefinitionsPart>();
            var defaults = new Style(new StyleName { Val = "Normal" }, new PrimaryStyle()) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true };
            var document = new Styles(
                new DocDefaults(
                    new RunPropertiesDefault(new RunPropertiesBaseStyle(new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", ComplexScript = "Calibri" }, new FontSize { Val = "22" }, new Languages { Val = "de-DE" })),
                    new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(new SpacingBetweenLines { After = "120", Line = "276", LineRule = LineSpacingRuleValues.Auto }))),
                defaults);
            // Font sizes are in half-points, so "48" gives the title a 24 pt size.
            document.Append(DefineStyle("Title", "Title", "48", bold: true, "0F1A2D"));
            document.Append(DefineStyle("Heading1", "heading 1", "34", bold: true, "0B7A8C", null, 320));
            document.Append(DefineStyle("Heading2", "heading 2", "28", bold: true, "4B2BB8", null, 240));
            document.Append(DefineStyle("Heading3", "heading 3", "24", bold: true, "1B2333", null, 200));
            document.Append(DefineStyle("ListParagraph", "List Paragraph", null, bold: false, null, null, 0));
            document.Append(DefineStyle("Code", "Code", "19", bold: false, "1B2333", "Consolas", 0));
            var quote = DefineStyle("Quote", "Quote", null, bold: false, "4A5670", null, 0);
            // DefineStyle adds no paragraph properties when before is 0, and it places run
            // properties last, so the quote's border and indent are inserted ahead of them to keep
            // the schema order.
            quote.InsertBefore(new StyleParagraphProperties(new ParagraphBorders(new LeftBorder { Val = BorderValues.Single, Size = 18, Color = "7C4DFF", Space = 8 }),
                new Indentation { Left = "567" }), quote.GetFirstChild<StyleRunProperties>()!);
            document.Append(quote);
            styles.Styles = document;
        }

        private static void AddNumbering(MainDocumentPart main)
        {
            var part = main.AddNewPart<NumberingDefinitionsPart>();
            // Abstract definitions must come before the numbering instances in this part. Instance
            // 1 uses bullets and instance 2 uses numbers.
            part.Numbering = new Numbering(
                DefineList(1, false),
                DefineList(2, true),
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 },
                new NumberingInstance(new AbstractNumId { Val = 2 }) { NumberID = 2 });
        }

        /// <summary>
        /// Run properties are added as font, bold, color, then size, which is the order the schema
        /// requires. A size, color or font given as null is simply left out and inherited from
        /// Normal.
        /// </summary>
        internal static Style DefineStyle(string id, string name, string? size, bool bold,
            string? color, string? font = null, int before = 0)
        {
            var runProperties = new StyleRunProperties();
            if (font != null) runProperties.Append(new RunFonts { Ascii = font, HighAnsi = font });
            if (bold) runProperties.Append(new Bold());
            if (color != null) runProperties.Append(new Color { Val = color });
            if (size != null) runProperties.Append(new FontSize { Val = size });
            var style = new Style(new StyleName { Val = name }, new BasedOn { Val = "Normal" }, new PrimaryStyle()) { Type = StyleValues.Paragraph, StyleId = id };
            // Only styles with a positive before value get paragraph properties: space above, 80
            // after, and keep-with-next so a heading is not left alone at the foot of a page.
            if (before > 0)
                style.Append(new StyleParagraphProperties(new KeepNext(), new SpacingBetweenLines { Before = before.ToString(), After = "80" }));
            style.Append(runProperties);
            return style;
        }

        /// <summary>
        /// Builds all nine levels, 0 to 8, for one list definition, with each level starting at 1.
        /// </summary>
        internal static AbstractNum DefineList(int id, bool numbered)
        {
            var num = new AbstractNum { AbstractNumberId = id };
            var bullets = new[] { "•", "◦", "▪" };
            for (var level = 0; level < 9; level++)
            {
                num.Append(new Level(
                    new StartNumberingValue { Val = 1 },
                    new NumberingFormat { Val = !numbered ? NumberFormatValues.Bullet : level % 3 == 1 ? NumberFormatValues.LowerLetter : NumberFormatValues.Decimal },
                    new LevelText { Val = !numbered ? bullets[level % 3] : "%" + (level + 1) + "." },
                    new LevelJustification { Val = LevelJustificationValues.Left },
                    new PreviousParagraphProperties(new Indentation { Left = (360 * (level + 1)).ToString(), Hanging = "360" })) { LevelIndex = level });
            }
            return num;
        }
    }
}
