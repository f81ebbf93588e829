/*
 * Calls the PDFRendering plugin's render methods directly on sample.pdf. It checks the bitmap size
 * at a set resolution, colour against black-and-white output, and failure on a missing page or a
 * non-PDF file.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using FileToPDF.Plugin.PDFRendering;
using Xunit;

namespace FileToPDF.Tests
{
    public class PDFRenderingTests
    {
        [Theory]
        [InlineData(false, "100", 850, 1100)]
        [InlineData(true, "72.0", 612, 792)]
        public void RendersAPageAtTheSetResolutionInColourOrBlackAndWhite(bool bwFlag, string resolution, int width, int height)
        {
            PDFRendering plugin = new PDFRendering();
            // The settings file's decimal point holds on a machine whose culture writes a comma.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture writes a comma as the decimal separator, so "72.0" would misread if
            // the settings were parsed by culture. The culture is restored before rendering.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Host.Load(plugin, Host.NewFolder(), string.Format("<Rendering><Resolution>{0}</Resolution><BWFlag>{1}</BWFlag></Rendering>", resolution, bwFlag));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Bitmap bitmap;
            string errorMsg;
            Assert.Equal(ExitCode.Success, plugin.RenderPage(Host.SamplePdf, 1, out bitmap, out errorMsg));
            plugin.ClosePDFDocument();

            Assert.Equal(new Size(width, height), bitmap.Size);
            bool onlyBlackAndWhite = true;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    // A pixel counts only if it is pure black or pure white grey. With BWFlag off,
                    // the test expects some other pixel, so the sample page must hold colour or
                    // grey.
                    onlyBlackAndWhite &= c.R == c.G && c.G == c.B && (c.R == 0 || c.R == 255);
                }
            Assert.Equal(bwFlag, onlyBlackAndWhite);
        }

        [Fact]
        public void APagePastTheEndOrAFileThatIsNotAPdfFailsToRender()
        {
            string folder = Host.NewFolder();
            string notAPdf = Path.Combine(folder, "notes.pdf");
            File.WriteAllText(notAPdf, "plain text");
            Bitmap bitmap;
            string errorMsg;

            PDFRendering plugin = new PDFRendering();
            Host.Load(plugin, folder, "");
            // Page 3 lies past the end of the sample, and the bitmap must come back null.
            Assert.Equal(ExitCode.FailedRenderPage, plugin.RenderPage(Host.SamplePdf, 3, out bitmap, out errorMsg));
            Assert.Null(bitmap);
            // The document is closed before a different file is rendered.
            plugin.ClosePDFDocument();

            // A file with a .pdf name but plain text content must also fail.
            Assert.Equal(ExitCode.FailedRenderPage, plugin.RenderPage(notAPdf, 1, out bitmap, out errorMsg));
        }
    }
}
