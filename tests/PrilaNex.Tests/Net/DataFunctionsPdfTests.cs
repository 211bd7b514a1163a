using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // DataFromPDF.SK in Fixed mode: the template area of the sample's first page (its number masked)
    // is found on each page image of the PDF, and the number at each match is read from the page's
    // words (export-pdf-content.jar and PdfImageAnalyzer64.dll beside the add-in); the file's rendering is removed once it is read.
    [Collection("NativeEngine")]
    public class DataFunctionsPdfTests
    {
        [Fact]
        public void TemplateFoundOnEachPageGivesItsNumber()
        {
            Load();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var pdf = Path.Combine(folder, "invoices.pdf");
                File.WriteAllText(pdf, Pdf("BT /F1 12 Tf 72 720 Td (Invoice No: 1001) Tj ET 72 700 m 540 700 l S", "BT /F1 12 Tf 72 600 Td (Invoice No: 1002) Tj ET"), Encoding.ASCII);

                // The PDF setup's part: the sample's words and page images at 96 dpi, the template
                // area cut from page 1 (pixels 92,78 130x24, the number in its last 45 pixels).
                var jar = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "export-pdf-content.jar");
                var setup = Process.Start(new ProcessStartInfo("java", $"-jar \"{jar}\" -format \"png\" -outputFolder \"{folder}\" -textFilename \"Words\" -imagePrefix \"Page\" -dpi 96 -noAntiAlias \"{pdf}\" -lines") { UseShellExecute = false });
                setup.WaitForExit();
                using (var page = new Bitmap(Path.Combine(folder, "Page1.png")))
                using (var template = page.Clone(new Rectangle(92, 78, 130, 24), page.PixelFormat))
                    template.Save(Path.Combine(folder, "Template1.png"), ImageFormat.Png);
                File.WriteAllText(Path.Combine(folder, "Config.json"), "{\"dpi\":96,\"Mode\":\"Fixed\",\"Width\":816,\"Height\":1056,\"Template1\":{\"PageNumber\":1," +
                    "\"Area\":{\"X\":92,\"Y\":78,\"Width\":130,\"Height\":24},\"Variables\":[{\"Name\":\"Number\",\"Area\":{\"X\":85,\"Y\":0,\"Width\":45,\"Height\":24}}]}}");

                // The folders the PDF's page images and words are rendered to, under the engine's temp path.
                var temp = PrilaNexNative._getTempDataPath();
                string[] Rendered() => Directory.GetDirectories(temp).Where(d => File.Exists(Path.Combine(d, "Words.json"))).ToArray();
                var before = Rendered();
                using (var files = Array(new object[,] { { pdf } }))
                using (var options = Array(new object[,] { { "Number", "Page No" }, { "", "sk_field" }, { "Number", null }, { null, null } }))
                using (var result = new ExpressionValue())
                {
                    var code = DataFunctions.DataFromPDF(IntPtr.Zero, files.Address, IntPtr.Zero, folder, options.Address, 0, 0, result.Address, out _, out _);
                    Assert.Equal(ErrorCode.Success, code);
                    Assert.Equal(new object[,] { { 1001.0, 1.0 }, { 1002.0, 2.0 } }, Cells(result));
                    Assert.Empty(Rendered().Except(before));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>A PDF of letter pages with the given content streams (Helvetica as font F1).</summary>
        static string Pdf(params string[] pages)
        {
            var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => $"{5 + 2 * i} 0 R")) + $"] /Count {pages.Length} >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" }.Concat(pages.SelectMany((content, i) => new[] {
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {4 + 2 * i} 0 R >>" })).ToArray();
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((o, i) => { var offset = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return offset; }).ToArray();
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
            return pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n").ToString();
        }
    }
}
