// The example host: does the host program's part of a run, no more. It loads the plugins beside it
// into one FileToPDFInstance and runs a PDF through them, with poppler's pdftotext for the PDF's own
// text and tesseract for each rendered page's OCR text.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using FileToPDF.PDFRender;

namespace FileToPDF.Example
{
    public static class Program
    {
        /// <summary>
        /// Exit codes: 2 when fewer than three arguments are given, 1 when pdftotext fails or any
        /// page fails, and 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: FileToPDF.Example.exe SETTINGS.xml INPUT.pdf OUTPUT.pdf");
                return 2;
            }

            FileToPDFInstance instance = new FileToPDFInstance();
            // Plugins are looked for only in the folder that holds this executable. Only public,
            // concrete classes that implement IFileToPDFPlugin are created. Each must have a
            // parameterless constructor, or Activator.CreateInstance throws.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            List<IFileToPDFPlugin> plugins = Directory.GetFiles(folder, "FileToPDF.Plugin.*.dll")
                .SelectMany(file => Assembly.LoadFrom(file).GetExportedTypes())
                .Where(type => type.IsClass && !type.IsAbstract && typeof(IFileToPDFPlugin).IsAssignableFrom(type))
                .Select(type => (IFileToPDFPlugin)Activator.CreateInstance(type)).ToList();
            // Settings are loaded only after every plugin's Load has been handed the instance, so
            // each plugin is already joined to it when LoadSettings runs.
            foreach (IFileToPDFPlugin plugin in plugins)
                plugin.Load(instance);
            instance.LoadSettings(args[0]);

            string inputPath = Path.GetFullPath(args[1]);
            string sourceText;
            // With "-" as its output file, pdftotext writes the text to standard output and ends
            // each page with a form feed.
            if (Run("pdftotext", out sourceText, inputPath, "-") != 0)
                return 1;
            // The text ends in a form feed, so the split gives one piece more than there are
            // pages. For example, "A\fB\f" gives ["A", "B", ""], and the page count is 2.
            string[] pageTexts = sourceText.Split('\f');

            DocumentTask document = new DocumentTask { InputFilePath = inputPath, OutputPDFFilePath = Path.GetFullPath(args[2]), PageCount = pageTexts.Length - 1, State = TaskState.InProgress };
            instance.Notify(MessageId.BeforePageGeneration, document, null);

            // First() throws when no loaded plugin implements IPDFRenderEngine.
            IPDFRenderEngine engine = plugins.OfType<IPDFRenderEngine>().First();
            engine.Initialise();
            for (int pageNumber = 1; pageNumber <= document.PageCount; pageNumber++)
            {
                // A page starts as Failed and becomes Completed only when both rendering and OCR
                // succeed. A failed OCR run therefore reports whatever errorMsg the render left.
                PageTask page = new PageTask { PageNumber = pageNumber, State = TaskState.Failed };
                Bitmap bitmap;
                string errorMsg;
                if (engine.RenderPage(inputPath, pageNumber, out bitmap, out errorMsg) == ExitCode.Success)
                {
                    // A unique temporary PNG is written so that tesseract can read the page. With
                    // "stdout", tesseract writes the recognised text to standard output.
                    string pngPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                    bitmap.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                    string ocrText;
                    if (Run("tesseract", out ocrText, pngPath, "stdout") == 0)
                    {
                        page.OcrText = ocrText;
                        page.State = TaskState.Completed;
                    }
                    // The image is removed whether or not OCR succeeded.
                    File.Delete(pngPath);
                }
                if (page.State == TaskState.Failed)
                    document.AddError(string.Format("Page {0} failed. {1}", pageNumber, errorMsg));

                // Handlers of the OCR message see PDFSourceText still unset. The source text is
                // attached only before the second message, taken from the split at index
                // pageNumber - 1.
                instance.Notify(MessageId.OCRPageTextRecieved, document, page);
                page.PDFSourceText = pageTexts[pageNumber - 1];
                instance.Notify(MessageId.TextExtractionFromPDFCompleted, document, page);
            }
            engine.ClosePDFDocument();
            engine.Terminate();

            // The document is Completed only when no page added an error, that is, when the joined
            // error report is empty.
            document.State = string.IsNullOrEmpty(document.GetErrorReport("")) ? TaskState.Completed : TaskState.Failed;
            instance.Notify(MessageId.BeforeCopyOutput, document, null);
            // The output is a byte copy of the input, and any existing file is overwritten. The
            // copy is bracketed by the before and after messages.
            File.Copy(inputPath, document.OutputPDFFilePath, true);
            instance.Notify(MessageId.AfterCopyOutput, document, null);
            instance.Notify(MessageId.UserEnd, document, null);
            foreach (IFileToPDFPlugin plugin in plugins)
                plugin.Unload();

            return document.State == TaskState.Failed ? 1 : 0;
        }

        // Runs a tool and returns its exit code; its errors go to the console.
        private static int Run(string tool, out string output, params string[] arguments)
        {
            // Each argument is wrapped in double quotes so that paths containing spaces stay one
            // argument.
            ProcessStartInfo startInfo = new ProcessStartInfo(tool, string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Standard output is read to the end before waiting for exit. Waiting first could
                // hang once the tool fills the pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
