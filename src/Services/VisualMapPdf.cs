/*
 * Exports a WPF element as a one-page PDF and opens it. ExportAndOpen renders the element over a
 * white background into a bitmap, encodes it as JPEG and writes the result to a timestamped file
 * in the temp folder. BuildPdf lays out a page with header text lines above the image, then writes
 * the PDF 1.4 objects, the cross-reference table and the trailer by hand. PdfString and F make
 * text and numbers fit for the content stream. VisualMapPdfInfo supplies the header text and
 * counts.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SheetExplorer.Services
{
    /// <summary>
    /// GeneratedAt also names the output file; only the first eight OwnerSummaries are printed.
    /// </summary>
    public sealed class VisualMapPdfInfo
    {
        public string Title { get; set; } = "SheetExplorer Visual Map";
        public string Account { get; set; } = "";
        public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;
        public int OwnerCount { get; set; }
        public int WorkspaceCount { get; set; }
        public int ItemCount { get; set; }
        public IReadOnlyList<string> OwnerSummaries { get; set; } = Array.Empty<string>();
    }

    public static class VisualMapPdf
    {
        public static string ExportAndOpen(FrameworkElement map, VisualMapPdfInfo info)
        {
            // Brings RenderSize and ActualWidth up to date before they are measured.
            map.UpdateLayout();
            // Takes the larger of the two sizes, rounds up and keeps at least 1 pixel, so 1200.4
            // becomes 1201.
            int width = Math.Max(1, (int)Math.Ceiling(Math.Max(map.RenderSize.Width, map.ActualWidth)));
            int height = Math.Max(1, (int)Math.Ceiling(Math.Max(map.RenderSize.Height, map.ActualHeight)));
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            // White is drawn first because the bitmap starts transparent and JPEG has no alpha
            // channel, so uncovered areas would not come out white.
            var background = new DrawingVisual();
            using (DrawingContext ctx = background.RenderOpen())
                ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            bitmap.Render(background);
            bitmap.Render(map);

            var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            byte[] jpeg;
            using (var output = new MemoryStream())
            {
                encoder.Save(output);
                jpeg = output.ToArray();
            }

            string folder = Path.Combine(Path.GetTempPath(), "SheetExplorer");
            Directory.CreateDirectory(folder);
            // The name is precise to the second, so two exports within the same second write the
            // same file.
            string path = Path.Combine(folder, $"SheetExplorer-visual-{info.GeneratedAt:yyyyMMdd-HHmmss}.pdf");
            File.WriteAllBytes(path, BuildPdf(jpeg, width, height, info));
            // Shell execute opens the file in the default PDF viewer.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            return path;
        }

        private static byte[] BuildPdf(byte[] jpeg, int width, int height, VisualMapPdfInfo info)
        {
            // Converts 96-dpi pixels to 72-pt units, with a floor of 468. An 800 px width gives
            // 600 pt. A 400 px by 300 px map gives 300 pt, which is raised to 468, and its height
            // scales to 300 × 468 / 400 = 351.
            double imageWidth = Math.Max(468, width * 72.0 / 96);
            double imageHeight = height * imageWidth / Math.Max(1, width);
            // Adds 36-pt side margins. The image sits 36 pt above the bottom edge, which leaves
            // 154 pt above it for the rule and the header.
            double pageWidth = imageWidth + 72;
            double pageHeight = 118 + imageHeight + 72;
            string generated = info.GeneratedAt.ToLocalTime().ToString("M/d/yyyy h:mm tt", CultureInfo.CurrentCulture);
            // Prints up to eight summaries joined by a middle dot, or "None" when the list is
            // empty.
            string owners = info.OwnerSummaries.Count == 0 ? "None" : string.Join("  ·  ", info.OwnerSummaries.Take(8));

            var content = new StringBuilder();
            // q and Q save and restore the graphics state around a white fill of the whole page.
            content.Append("q 1 1 1 rg 0 0 ").Append(F(pageWidth)).Append(' ').Append(F(pageHeight)).Append(" re f Q\n");
            // Draws a blue 2-pt rule 28 pt below the top, spanning the side margins.
            content.Append("q 0.145 0.388 0.922 RG 2 w ").Append(F(36)).Append(' ').Append(F(pageHeight - 28)).Append(" m ")
                   .Append(F(pageWidth - 36)).Append(' ').Append(F(pageHeight - 28)).Append(" l S Q\n");

            double y = pageHeight - 48;
            foreach (var (fontName, fontSize, lineText) in new[] {
                ("Helvetica-Bold", 20, info.Title),
                ("Helvetica", 11, "Generated " + generated),
                ("Helvetica", 11, string.IsNullOrWhiteSpace(info.Account) ? "" : "Account  " + info.Account),
                ("Helvetica", 11, $"{info.OwnerCount} owner(s)   {info.WorkspaceCount} workspace(s)   {info.ItemCount} item(s)"),
                ("Helvetica", 10, "Owners  " + owners)
            })
            {
                // A skipped line does not move y, so an empty account leaves no gap.
                if (string.IsNullOrWhiteSpace(lineText)) continue;
                // F1 and F2 name the bold and regular font objects 4 and 5.
                string font = fontName.Contains("Bold", StringComparison.Ordinal) ? "F1" : "F2";
                content.Append("BT /").Append(font).Append(' ').Append(F(fontSize)).Append(" Tf 0.12 0.16 0.20 rg ")
                       .Append(F(36)).Append(' ').Append(F(y)).Append(" Td (").Append(PdfString(lineText)).Append(") Tj ET\n");
                y -= fontSize + 6;
            }

            // The cm matrix scales the image's unit square to imageWidth by imageHeight, placed at
            // (36, 36).
            content.Append("q ").Append(F(imageWidth)).Append(" 0 0 ").Append(F(imageHeight))
                   .Append(' ').Append(F(36)).Append(' ').Append(F(36)).Append(" cm /Im0 Do Q\n");

            // Content is Latin-1, read through the fonts' WinAnsiEncoding, so the owners' middle-dot
            // separator prints; characters outside Latin-1 become '?'.
            var contentBytes = Encoding.Latin1.GetBytes(content.ToString());
            using var output = new MemoryStream();
            // The structural text is all ASCII; only the content stream needs Latin-1.
            void Write(string text) => output.Write(Encoding.ASCII.GetBytes(text));
            Write("%PDF-1.4\n");
            // Slots 1–7 hold each object's byte offset for the cross-reference table; slot 0 stays
            // unused.
            var offsets = new long[8];
            offsets[1] = output.Position; Write("1 0 obj<< /Type /Catalog /Pages 2 0 R >>endobj\n");
            offsets[2] = output.Position; Write("2 0 obj<< /Type /Pages /Kids [3 0 R] /Count 1 >>endobj\n");
            offsets[3] = output.Position; Write($"3 0 obj<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(pageWidth)} {F(pageHeight)}] /Resources << /Font << /F1 4 0 R /F2 5 0 R >> /XObject << /Im0 6 0 R >> >> /Contents 7 0 R >>endobj\n");
            offsets[4] = output.Position; Write("4 0 obj<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>endobj\n");
            offsets[5] = output.Position; Write("5 0 obj<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>endobj\n");
            // DCTDecode lets the JPEG bytes be embedded unchanged; Width and Height are in pixels,
            // and Length must match the byte count exactly.
            offsets[6] = output.Position; Write($"6 0 obj<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>stream\n");
            output.Write(jpeg);
            Write("\nendstream\nendobj\n");
            // Length counts the encoded Latin-1 bytes, not string characters.
            offsets[7] = output.Position; Write($"7 0 obj<< /Length {contentBytes.Length} >>stream\n");
            output.Write(contentBytes);
            Write("endstream\nendobj\n");
            long xref = output.Position;
            // "0 8" covers objects 0–7. Each entry is a 10-digit offset, a 5-digit generation, a
            // flag, then space and newline, which makes 20 bytes.
            Write("xref\n0 8\n0000000000 65535 f \n");
            for (int i = 1; i <= 7; i++) Write($"{offsets[i]:D10} 00000 n \n");
            // startxref gives the byte offset where the xref table begins.
            Write($"trailer<< /Size 8 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
            return output.ToArray();
        }

        private static string PdfString(string value)
        {
            // Backslashes and parentheses would escape or end the PDF string literal, so they are
            // replaced rather than escaped: "Plan (Q3)" prints as "Plan [Q3]".
            string safe = value.Replace('\\', ' ').Replace('(', '[').Replace(')', ']');
            // Longer text is cut to 137 characters plus "...", which makes 140 at most.
            return safe.Length <= 140 ? safe : safe[..137] + "...";
        }

        /// <summary>
        /// Invariant culture keeps a period as the decimal separator, and at most two decimals are
        /// kept: 36 gives "36", and 450.5 gives "450.5".
        /// </summary>
        private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
