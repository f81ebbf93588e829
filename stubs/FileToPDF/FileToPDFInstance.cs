// Stand-in for the host program's instance that every plugin is loaded into: it loads the
// settings file, broadcasts notifications and resolves the settings' {Token} syntax.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace FileToPDF
{
    public class FileToPDFInstance : IFileToPDFInstance
    {
        private DocumentTask currentDocument;
        private PageTask currentPage;

        public ApplicationBehaviour Behaviour { get; set; }

        public void Write(string message)
        {
            Console.WriteLine(message);
        }

        public event EventHandler<LoadSettingsEventArgs> pluginLoadSettings;
        public event EventHandler<NotificationEventArgs> pluginNotification;

        public void LoadSettings(string settingsFilePath)
        {
            XmlDocument settingsXMLDoc = new XmlDocument();
            try
            {
                settingsXMLDoc.Load(settingsFilePath);
            }
            catch (Exception ex)
            {
                Write(string.Format("Settings file {0} not loaded: {1}", settingsFilePath, ex.Message));
                settingsXMLDoc = null;
            }

            if (pluginLoadSettings != null)
                pluginLoadSettings(this, new LoadSettingsEventArgs(SettingsFileType.XmlFile, settingsXMLDoc));
        }

        public void Notify(MessageId messageId, DocumentTask documentTask, PageTask pageTask)
        {
            currentDocument = documentTask;
            currentPage = pageTask;

            if (pluginNotification != null)
                pluginNotification(this, new NotificationEventArgs(messageId, documentTask, pageTask));
        }

        public string ResolveSyntax(string syntax)
        {
            if (string.IsNullOrEmpty(syntax))
                return null;

            bool resolved = true;
            string result = Regex.Replace(syntax, @"\{(\w+)\}", match =>
            {
                string value = null;
                if (match.Groups[1].Value == "InputFileName" && currentDocument != null && currentDocument.InputFilePath != null)
                    value = Path.GetFileNameWithoutExtension(currentDocument.InputFilePath);
                else if (match.Groups[1].Value == "PageNumber" && currentPage != null)
                    value = currentPage.PageNumber.ToString();

                resolved &= value != null;
                return value;
            });

            return resolved ? result : null;
        }

        public bool ResolveSyntax(string syntax, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ResolveSyntax(syntax), out value) ? value : defaultValue;
        }

        public bool ResolveSyntax(string syntax, out string resolved)
        {
            resolved = ResolveSyntax(syntax);
            return resolved != null;
        }
    }
}
