// Stand-in for the PDFRender4NET rendering library, which no registry serves: only the members
// that the PDFRendering plugin calls. Pages are rendered by poppler's pdftoppm; this copy is never
// licensed, so it writes "Unlicensed" on every page it renders.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;

namespace O2S.Components.PDFRender4NET
{
    public class PDFFile : IDisposable
    {
        private readonly string filePath;

        private PDFFile(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>Kept as given; no value is ever taken as a licence.</summary>
        public string SerialNumber { get; set; }

        public static PDFFile Open(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            byte[] header = new byte[5];
            using (FileStream stream = File.OpenRead(filePath))
            {
                if (stream.Read(header, 0, header.Length) != header.Length || Encoding.ASCII.GetString(header) != "%PDF-")
                    return null;
            }

            return new PDFFile(filePath);
        }

        public Bitmap GetPageImage(int pageNumber, double dpi)
        {
            return Render(pageNumber, dpi, false);
        }

        public Bitmap GetBWPageImage(int pageNumber, double dpi)
        {
            return Render(pageNumber, dpi, true);
        }

        private Bitmap Render(int pageNumber, double dpi, bool mono)
        {
            string outputPrefix = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string pngPath = outputPrefix + ".png";
            ProcessStartInfo startInfo = new ProcessStartInfo("pdftoppm", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "-png -singlefile -f {0} -l {0} -r {1}{2} \"{3}\" \"{4}\"", pageNumber, dpi, mono ? " -mono" : "", filePath, outputPrefix));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0 || !File.Exists(pngPath))
                        throw new InvalidOperationException(string.Format("pdftoppm failed on page {0}: {1}", pageNumber, error));
                }

                Bitmap bitmap;
                using (Image page = Image.FromFile(pngPath))
                {
                    bitmap = new Bitmap(page);
                }
                MarkUnlicensed(bitmap, mono);
                return bitmap;
            }
            finally
            {
                File.Delete(pngPath);
            }
        }

        private static void MarkUnlicensed(Bitmap bitmap, bool mono)
        {
            SizeF size;
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 10f))
            {
                size = graphics.MeasureString("Unlicensed", font);
                graphics.DrawString("Unlicensed", font, Brushes.Black, 0f, 0f);
            }

            // Text is antialiased, so on a black-and-white page the word's area is set back to
            // pure black or white.
            for (int y = 0; mono && y <= size.Height && y < bitmap.Height; y++)
                for (int x = 0; x <= size.Width && x < bitmap.Width; x++)
                    bitmap.SetPixel(x, y, bitmap.GetPixel(x, y).GetBrightness() < 0.5f ? Color.Black : Color.White);
        }

        /// <summary>
        /// Dispose does nothing in this stub, because it holds only the file path and opens the
        /// file again for each page it renders; the library's PDFFile releases the document it
        /// keeps open.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
