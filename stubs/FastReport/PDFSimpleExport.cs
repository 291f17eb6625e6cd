// Stand-in for FastReport's simple PDF export: prepared pages as a plain PDF 1.4 with Helvetica text.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FastReport.Export.PdfSimple
{
    /// <summary>
    /// Writes each prepared text object as Helvetica text, with characters outside Latin-1 turned
    /// into '?'; FastReport's PDFSimpleExport instead draws each prepared page as an image.
    /// </summary>
    public class PDFSimpleExport
    {
        const float PointsPerMillimeter = 72 / 25.4f;

        internal void Export(Report report, string fileName)
        {
            // Objects 1 to 3 are the catalog, the page tree and the font; each page adds itself and its content.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new StringBuilder();
            for (int i = 0; i < report.PreparedPages.Count; i++)
            {
                ReportPage page = report.PreparedPages.GetPage(i);
                float height = page.PaperHeight * PointsPerMillimeter;
                var content = new StringBuilder();
                foreach (TextObject text in page.AllObjects.OfType<TextObject>())
                {
                    var color = (text.TextFill as SolidFill)?.Color ?? System.Drawing.Color.Black;
                    content.Append("BT /F1 10 Tf 12 TL ")
                        .Append(Number(color.R / 255f)).Append(' ').Append(Number(color.G / 255f)).Append(' ')
                        .Append(Number(color.B / 255f)).Append(" rg ")
                        .Append(Number(Points(text.Left))).Append(' ').Append(Number(height - Points(text.Top) - 10)).Append(" Td");
                    // A character outside Latin-1 becomes '?', so each character is one byte below.
                    string latin1 = new string(text.Text.Select(c => c > 255 ? '?' : c).ToArray());
                    foreach (string line in latin1.Replace("\r", "").Split('\n'))
                        content.Append(" (").Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*");
                    content.Append(" ET\n");
                }
                kids.Append(objects.Count + 1).Append(" 0 R ");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Number(page.PaperWidth * PointsPerMillimeter) + " "
                    + Number(height) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
            }
            objects[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + report.PreparedPages.Count + " >>";

            // Latin-1 writes one byte a character, so lengths and offsets count characters.
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(fileName, Encoding.GetEncoding(28591).GetBytes(pdf.ToString()));
        }

        static float Points(float reportUnits) { return reportUnits / Units.Millimeters * PointsPerMillimeter; }

        static string Number(float value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
