/*
 * Holds the page-text export settings as raw strings read from the settings XML and resolves them
 * through the host only when they are read. LoadFromXmlNode copies the text of known child nodes
 * into the fields. The properties pass those strings to ResolveSyntax on every read, so PluginMain
 * gets freshly resolved values each time it asks.
 */
using System.Xml;

namespace FileToPDF.Plugin.ExportOCR
{
    public class Settings
    {
        // Settings
        private IFileToPDFInstance fileToPDFInstance = null;

        //  OCR->Page Text Export
        private string exportSrcText = string.Empty;
        /// <summary>
        /// Each field stays empty until a matching node is found, and a node missing from a later
        /// load leaves the previous value in place.
        /// </summary>
        private string createFolders = string.Empty;
        private string ocrPageTextFilePathSyntax = string.Empty;

        // Accessors

        public bool ExportSrcText
        {
            get
            {
                // Resolved on each read rather than once at load, using the boolean overload with
                // false as its second argument.
                return fileToPDFInstance.ResolveSyntax(exportSrcText, false);
            }
        }

        public bool CreateFolders
        {
            get
            {
                return fileToPDFInstance.ResolveSyntax(createFolders, false);
            }
        }

        public string OcrPageTextFilePath
        {
            get
            {
                // The path string is resolved on each read, so PluginMain sees a fresh result for
                // every exported page.
                return fileToPDFInstance.ResolveSyntax(ocrPageTextFilePathSyntax);
            }
        }

        public Settings(IFileToPDFInstance fileToPDFInstance)
        {
            this.fileToPDFInstance = fileToPDFInstance;
        }

        public void LoadFromXmlNode(XmlNode xmlMainNode)
        {
            // Get the export page text settings
            XmlNode ocrPageTextExportRootNode = null;
            // The XPath starts with a slash, so it is evaluated from the document root whatever
            // node is passed in.
            ocrPageTextExportRootNode = xmlMainNode.SelectSingleNode("/FileToPDF/ApplicationSettings/OCR/PageTextExport");
            if (ocrPageTextExportRootNode != null)
            {
                XmlNode tmpNode = null;

                // Child names are relative to PageTextExport, and each InnerText is stored
                // unparsed.
                tmpNode = ocrPageTextExportRootNode.SelectSingleNode("ExportSourceText");
                if (tmpNode != null)
                {
                    exportSrcText = tmpNode.InnerText;
                }

                tmpNode = ocrPageTextExportRootNode.SelectSingleNode("Path");
                if (tmpNode != null)
                {
                    ocrPageTextFilePathSyntax = tmpNode.InnerText;
                }

                tmpNode = ocrPageTextExportRootNode.SelectSingleNode("CreateFolders");
                if (tmpNode != null)
                {
                    createFolders = tmpNode.InnerText;
                }
            }
        }
    }
}
