/*
 * Renders PDF pages to bitmaps for the host application as a plugin. The constructor hooks
 * assembly resolution so that the rendering library is loaded from a resource embedded in this
 * assembly. Load registers with the host, creates Settings and subscribes to the host's
 * settings-load event. RenderPage opens the document lazily, then rasterises one page in colour or
 * black and white according to those settings. The open document is held in pdfFile, which
 * OpenPDFDocument, RenderPage and ClosePDFDocument share; it stays open across calls until
 * ClosePDFDocument disposes it. Load must run before RenderPage, because settings is created
 * there.
 */
using System;
using System.IO;
using System.Reflection;

using O2S.Components.PDFRender4NET;

using FileToPDF;
using FileToPDF.PDFRender;
namespace FileToPDF.Plugin.PDFRendering
{
    public class PDFRendering : IFileToPDFPlugin, IPDFRenderEngine
    {
        IFileToPDFInstance fileToPDFInstance;
        Settings settings;

        // Held as IDisposable: Mono loads the types of a class's fields before its constructor
        // runs, so a PDFFile field would be loaded before the resolve handler is attached.
        IDisposable pdfFile;

        public PDFRendering()
        {
            // Attaching the handler here, before any method that touches PDFFile runs, lets the
            // library's types resolve when they are first needed. The handler is static and Unload
            // does not remove it.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// The runtime calls this when normal probing fails. Any name other than the rendering
        /// library gets null, so resolution of that name goes on as if this handler were absent.
        /// </summary>
        static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string dllResourceName = null;

            // Parsing the display name lets the check use only the simple name, so a request such
            // as "O2S.Components.PDFRender4NET, Culture=neutral" yields Name
            // "O2S.Components.PDFRender4NET", whatever version or key it asks for.
            AssemblyName loadAssemblyName = new AssemblyName(args.Name);

            // The third argument, true, makes the comparison ignore case.
            if (string.Compare(loadAssemblyName.Name, "O2S.Components.PDFRender4NET", true) == 0)
                dllResourceName = "FileToPDF.Plugin.PDFRendering.Lib.O2S.Components.PDFRender4NET.dll";


            if (!string.IsNullOrEmpty(dllResourceName))
            {
                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(dllResourceName))
                    {
                        if (stream == null)
                            return null;

                        Byte[] assemblyData = new Byte[stream.Length];
                        int bytesLeftToRead = assemblyData.Length;
                        int readStartPoint = 0;

                        // Stream.Read may return fewer bytes than asked for, so the loop runs
                        // until the buffer is full. For example, a 100000-byte resource read as
                        // 65536 bytes leaves readStartPoint 65536 and 34464 bytes left, and the
                        // next read finishes it.
                        while (bytesLeftToRead > 0)
                        {
                            int bytesRead = stream.Read(assemblyData, readStartPoint, bytesLeftToRead);
                            // A read of zero bytes means the stream ended early; breaking here
                            // stops the loop from spinning forever.
                            if (bytesRead == 0)
                                break;

                            readStartPoint += bytesRead;
                            bytesLeftToRead -= bytesRead;
                        }

                        Assembly assemblyToLoad = null;
                        try
                        {
                            // An image that is not a valid assembly raises
                            // BadImageFormatException, which leaves assemblyToLoad null, so the
                            // handler returns null.
                            assemblyToLoad = Assembly.Load(assemblyData);
                        }
                        catch (BadImageFormatException)
                        {
                            // The assembly is not a valid CLI assembly.
                        }

                        return assemblyToLoad;
                    }
                }
                catch
                {
                    // Any other failure while reading or loading also returns null instead of
                    // throwing out of the resolve event.
                    return null;
                }
            }

            return null;
        }

        public string Name
        {
            get
            {
                return "PDF Rendering";
            }
        }

        public bool Load(IFileToPDFInstance fileToPDFInstance)
        {
            this.fileToPDFInstance = fileToPDFInstance;
            this.fileToPDFInstance.Write(string.Format("Load plugin: {0} (v{1})",
                this.Name, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));

            // Settings start at resolution 200 in black and white. They change only if the host
            // raises pluginLoadSettings with an XML file.
            settings = new Settings(this.fileToPDFInstance);

            this.fileToPDFInstance.pluginLoadSettings += new EventHandler<LoadSettingsEventArgs>(fileToPDFInstance_pluginLoadSettings);

            // Set required behaviour flags.
            this.fileToPDFInstance.Behaviour |= ApplicationBehaviour.LoadSettipngXmlFail |
                                                ApplicationBehaviour.LoadSettipngXmlSuccess |
                                                ApplicationBehaviour.LoadSettingsDataComplete;

            return true;
        }

        public void Unload()
        {
            // Delegate removal matches by target and method, so this new instance detaches the
            // handler that Load added.
            this.fileToPDFInstance.pluginLoadSettings -= new EventHandler<LoadSettingsEventArgs>(fileToPDFInstance_pluginLoadSettings);

        }


        void fileToPDFInstance_pluginLoadSettings(object sender, LoadSettingsEventArgs loadSettingsEventArgs)
        {
            // Other settings file types, or a missing document, are ignored and the current values
            // stay.
            if ((loadSettingsEventArgs.SettingsFileType == SettingsFileType.XmlFile) &&
                loadSettingsEventArgs.SettingsXMLDoc != null)
            {
                settings.LoadFromXmlNode(loadSettingsEventArgs.SettingsXMLDoc);
            }
        }

        /// <summary>
        /// <para>Initialise Plugin.</para>
        /// </summary>
        /// <returns>Return '<see cref="ExitCode.Success"/>' when initialisation is successful, otherwise return '<see cref="ExitCode"/>' error code.</returns>
        public ExitCode Initialise()
        {
            return ExitCode.Success;
        }

        /// <summary>
        /// <para>Terminate Plugin.</para>
        /// </summary>
        /// <returns>Return '<see cref="ExitCode.Success"/>' when termination is successful, otherwise return '<see cref="ExitCode"/>' error code.</returns>
        public ExitCode Terminate()
        {
            return ExitCode.Success;
        }

        public ExitCode OpenPDFDocument(string filePath)
        {
            // Any exception from Open reaches the caller. Whenever Open returns, this method
            // returns Success.
            pdfFile = PDFFile.Open(filePath);
            if (pdfFile != null)
                ((PDFFile)pdfFile).SerialNumber = "YOUR-PDFRENDER4NET-SERIAL-NUMBER";

            return ExitCode.Success;
        }

        public ExitCode ClosePDFDocument()
        {
            // The null check makes a second close harmless. Resetting the field lets the next
            // RenderPage open a file again.
            if (pdfFile != null)
            {
                pdfFile.Dispose();
                pdfFile = null;
            }
            return ExitCode.Success;
        }

        /// <summary>
        /// <para>Render specific page of pdf document.</para>
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <param name="pageNumber">Page number.</param>
        /// <param name="bitmap">Rendered bitmap.</param>
        /// <param name="errorMsg">Error message if any.</param>
        /// <returns>Return '<see cref="ExitCode.Success"/>' when successful, otherwise return '<see cref="ExitCode"/>' error code.</returns>
        public ExitCode RenderPage(string filePath, int pageNumber, out System.Drawing.Bitmap bitmap, out string errorMsg)
        {
            ExitCode resultExitCode = ExitCode.Success;
            bitmap = null;
            errorMsg = String.Empty;

            // Always open pdf document first.
            if (pdfFile == null)
            {
                // A document is opened only when none is open. While one is open, filePath is
                // ignored, so rendering a different file needs ClosePDFDocument first.
                resultExitCode = OpenPDFDocument(filePath);

                if (resultExitCode != ExitCode.Success)
                    return resultExitCode;
            }

            if (pdfFile != null)
            {
                try
                {
                    // With the default settings this takes the black-and-white path at resolution
                    // 200.
                    if (settings.MonochromaticRenderFlag == true)
                    {
                        bitmap = ((PDFFile)pdfFile).GetBWPageImage(pageNumber, settings.RenderResolution);
                    }
                    else
                    {
                        bitmap = ((PDFFile)pdfFile).GetPageImage(pageNumber, settings.RenderResolution);
                    }
                }
                catch (Exception)
                {
                    // Any rendering exception leaves bitmap null and errorMsg empty; only the exit
                    // code reports the failure.
                    resultExitCode = ExitCode.FailedRenderPage;
                }
            }
            else
            {
                // Reached when Open returned null, so there is no document to render.
                resultExitCode = ExitCode.FailedRenderPage;
            }
            

            return resultExitCode;
        }



    }
}
