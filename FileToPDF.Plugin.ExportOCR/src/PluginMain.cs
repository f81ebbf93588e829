/*
 * Writes page text from the FileToPDF host into a file whose path comes from the plugin settings.
 * Load keeps the host, builds a Settings object bound to it, and subscribes to the host's
 * settings-load and notification events; Unload removes both handlers. Settings XML arrives
 * through the load-settings event. After that, each OCR page-text notification, and each
 * source-text notification when enabled, resolves the path and replaces that file's contents with
 * the text.
 */
namespace FileToPDF.Plugin.ExportOCR
{
    public class PluginMain : IFileToPDFPlugin
    {
        private IFileToPDFInstance fileToPDFInstance = null;
        private Settings settings = null;
        private NotificationEventArgs evArgs = null;

        public string Name
        {
            get
            {
                return "Export OCR Text";
            }
        }

        public bool Load(IFileToPDFInstance fileToPDFInstance)
        {
            this.fileToPDFInstance = fileToPDFInstance;

            fileToPDFInstance.Write(string.Format("Load plugin: {0} (v{1})", Name, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));

            // Settings is created before the handlers are attached because both handlers read it.
            settings = new Settings(fileToPDFInstance);

            fileToPDFInstance.pluginLoadSettings += new System.EventHandler<LoadSettingsEventArgs>(fileToPDFInstance_pluginLoadSettings);
            fileToPDFInstance.pluginNotification += new System.EventHandler<NotificationEventArgs>(fileToPDFInstance_pluginNotification);

            return true;
        }

        public void Unload()
        {
            // Removal works with a new delegate because delegates over the same method and target
            // compare equal.
            fileToPDFInstance.pluginLoadSettings -= new System.EventHandler<LoadSettingsEventArgs>(fileToPDFInstance_pluginLoadSettings);
            fileToPDFInstance.pluginNotification -= new System.EventHandler<NotificationEventArgs>(fileToPDFInstance_pluginNotification);
        }

        private void fileToPDFInstance_pluginLoadSettings(object sender, LoadSettingsEventArgs loadSettingsEventArgs)
        {
            // Only XML settings that carry a document are applied; any other settings type is
            // ignored and earlier values stay.
            if ((loadSettingsEventArgs.SettingsFileType == SettingsFileType.XmlFile) && (loadSettingsEventArgs.SettingsXMLDoc != null))
            {
                settings.LoadFromXmlNode(loadSettingsEventArgs.SettingsXMLDoc);
            }
        }

        // Listen to all notification messages being broadcast from the FileToPDF instance
        private void fileToPDFInstance_pluginNotification(object sender, NotificationEventArgs evArgs)
        {
            this.evArgs = evArgs;

            switch (evArgs.MessageId)
            {
                case MessageId.OCRPageTextRecieved:
                    ExportText(evArgs.PageTask.OcrText);
                    break;
                case MessageId.TextExtractionFromPDFCompleted:
                    // PDF source text is exported only when ExportSrcText resolves to true, while
                    // OCR text is exported whenever it is non-empty.
                    if (settings.ExportSrcText)
                        ExportText(evArgs.PageTask.PDFSourceText);
                    break;
                default:
                    return;
            }
        }

        private void ExportText(string txt)
        {
            if (!string.IsNullOrEmpty(txt))
            {
                // The path is resolved through the host on every export, and an empty result skips
                // writing.
                string filePath = settings.OcrPageTextFilePath;
                if (!string.IsNullOrEmpty(filePath))
                {
                    // GetFullPath turns a relative path into one under the process's current
                    // directory.
                    filePath = System.IO.Path.GetFullPath(filePath);
                    if (settings.CreateFolders)
                    {
                        // Create folders if it does not exist
                        try
                        {
                            // Folder errors are swallowed here; if the folder is still missing,
                            // opening the StreamWriter below throws instead.
                            string foldername = System.IO.Path.GetDirectoryName(filePath);
                            if (!System.IO.Directory.Exists(foldername))
                            {
                                System.IO.Directory.CreateDirectory(foldername);
                            }
                        }
                        catch { }
                    }

                    // The writer opens without append, so each export replaces the file. If the
                    // path stays the same across pages, only the last text written remains.
                    using (System.IO.StreamWriter objSW = new System.IO.StreamWriter(filePath))
                    {
                        objSW.WriteLine(txt);
                    }
                }
            }
        }
    }
}
