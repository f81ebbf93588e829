/*
 * Drives the ExportOCR plugin by raising notifications straight on the instance, without the
 * example host. xUnit creates a class instance for each test, so each test gets its own temporary
 * folder. The path template points into a "new" subfolder that does not exist yet, which
 * CreateFolders must create.
 */
using System.IO;
using FileToPDF.Plugin.ExportOCR;
using Xunit;

namespace FileToPDF.Tests
{
    public class ExportOCRTests
    {
        private readonly string folder = Host.NewFolder();
        /// <summary>
        /// "/in/report.pdf" resolves {InputFileName} to "report", so page 2 goes to report_2.txt,
        /// the name PageFile builds.
        /// </summary>
        private readonly DocumentTask document = new DocumentTask { InputFilePath = "/in/report.pdf", PageCount = 2 };

        private FileToPDFInstance Load(bool exportSourceText)
        {
            // The bool is formatted as "True" or "False" for ExportSourceText.
            return Host.Load(new PluginMain(), folder, string.Format("<OCR><PageTextExport><Path>{0}</Path><ExportSourceText>{1}</ExportSourceText><CreateFolders>true</CreateFolders></PageTextExport></OCR>",
                Path.Combine(folder, "new", "{InputFileName}_{PageNumber}.txt"), exportSourceText));
        }

        private string PageFile(int pageNumber)
        {
            return Path.Combine(folder, "new", "report_" + pageNumber + ".txt");
        }

        [Fact]
        public void EachPagesOcrTextGoesToItsOwnFileInANewFolder()
        {
            FileToPDFInstance instance = Load(false);
            instance.Notify(MessageId.OCRPageTextRecieved, document, new PageTask { PageNumber = 1, OcrText = "first page" });
            instance.Notify(MessageId.OCRPageTextRecieved, document, new PageTask { PageNumber = 2, OcrText = "second page" });

            // TrimEnd lets the check ignore any trailing line ending the plugin writes.
            Assert.Equal("first page", File.ReadAllText(PageFile(1)).TrimEnd());
            Assert.Equal("second page", File.ReadAllText(PageFile(2)).TrimEnd());
        }

        [Theory]
        [InlineData(true, "source text")]
        [InlineData(false, "ocr text")]
        public void SourceTextReplacesTheOcrTextOnlyWhenExportSourceTextIsSet(bool exportSourceText, string expected)
        {
            FileToPDFInstance instance = Load(exportSourceText);
            PageTask page = new PageTask { PageNumber = 1, OcrText = "ocr text" };
            instance.Notify(MessageId.OCRPageTextRecieved, document, page);
            // The source text is set between the two messages, as the example host does. Only with
            // ExportSourceText set does the second message overwrite the file.
            page.PDFSourceText = "source text";
            instance.Notify(MessageId.TextExtractionFromPDFCompleted, document, page);

            Assert.Equal(expected, File.ReadAllText(PageFile(1)).TrimEnd());
        }

        [Fact]
        public void AnEmptyOcrTextLeavesAnEarlierFileAsItWas()
        {
            FileToPDFInstance instance = Load(false);
            instance.Notify(MessageId.OCRPageTextRecieved, document, new PageTask { PageNumber = 1, OcrText = "earlier" });
            // An empty OCR text must neither overwrite page 1's file nor create page 2's.
            instance.Notify(MessageId.OCRPageTextRecieved, document, new PageTask { PageNumber = 1, OcrText = "" });
            instance.Notify(MessageId.OCRPageTextRecieved, document, new PageTask { PageNumber = 2, OcrText = "" });

            Assert.Equal("earlier", File.ReadAllText(PageFile(1)).TrimEnd());
            Assert.False(File.Exists(PageFile(2)));
        }
    }
}
