// Stand-in for the host program's plugin API (the host itself is not rebuilt): only the members
// that the three plugins and the example call.
using System;
using System.Collections.Generic;
using System.Xml;

namespace FileToPDF
{
    public interface IFileToPDFPlugin
    {
        string Name { get; }
        bool Load(IFileToPDFInstance fileToPDFInstance);
        void Unload();
    }

    public interface IFileToPDFInstance
    {
        void Write(string message);
        string ResolveSyntax(string syntax);
        bool ResolveSyntax(string syntax, bool defaultValue);
        bool ResolveSyntax(string syntax, out string resolved);
        ApplicationBehaviour Behaviour { get; set; }
        event EventHandler<LoadSettingsEventArgs> pluginLoadSettings;
        event EventHandler<NotificationEventArgs> pluginNotification;
    }

    public enum SettingsFileType { XmlFile }

    public enum MessageId { BeforePageGeneration, OCRPageTextRecieved, TextExtractionFromPDFCompleted, BeforeCopyOutput, AfterCopyOutput, UserEnd }

    public enum TaskState { NotStarted = 0, InProgress, Completed, Failed }

    [Flags]
    public enum ApplicationBehaviour { LoadSettipngXmlFail = 1, LoadSettipngXmlSuccess = 2, LoadSettingsDataComplete = 4 }

    public enum ExitCode { Success, FailedRenderPage }

    public class LoadSettingsEventArgs : EventArgs
    {
        public LoadSettingsEventArgs(SettingsFileType settingsFileType, XmlDocument settingsXMLDoc)
        {
            SettingsFileType = settingsFileType;
            SettingsXMLDoc = settingsXMLDoc;
        }

        public SettingsFileType SettingsFileType { get; private set; }
        public XmlDocument SettingsXMLDoc { get; private set; }
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(MessageId messageId, DocumentTask documentTask, PageTask pageTask)
        {
            MessageId = messageId;
            DocumentTask = documentTask;
            PageTask = pageTask;
        }

        public MessageId MessageId { get; private set; }
        public DocumentTask DocumentTask { get; private set; }
        public PageTask PageTask { get; private set; }
    }

    public class DocumentTask
    {
        private readonly List<string> errorMessages = new List<string>();

        public string InputFilePath { get; set; }
        public string OutputPDFFilePath { get; set; }
        public int PageCount { get; set; }
        public TaskState State { get; set; }

        public void AddError(string message)
        {
            errorMessages.Add(message);
        }

        public string GetErrorReport(string separator)
        {
            return string.Join(separator, errorMessages);
        }
    }

    public class PageTask
    {
        public int PageNumber { get; set; }
        public TaskState State { get; set; }
        public string OcrText { get; set; }
        public string PDFSourceText { get; set; }
    }
}

namespace FileToPDF.PDFRender
{
    public interface IPDFRenderEngine
    {
        ExitCode Initialise();
        ExitCode Terminate();
        ExitCode OpenPDFDocument(string filePath);
        ExitCode ClosePDFDocument();
        ExitCode RenderPage(string filePath, int pageNumber, out System.Drawing.Bitmap bitmap, out string errorMsg);
    }
}
