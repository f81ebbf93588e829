/*
 * Keeps an XML control file up to date with the state of the document and its pages while the host
 * converts a file, and signals named Windows events for chosen host messages. Load keeps the host,
 * builds a Settings object and subscribes to the host's settings and notification events; Unload
 * removes both handlers. When the host sends an XML settings document, the Notifications section
 * fills Settings. Each notification either drops the cached control document or builds it from an
 * embedded template on first use, updates it and saves it to the resolved path. After that, a
 * message whose name has an entry under Events sets the named event.
 */
using FileToPDF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FileToPDF.Plugin.Notification
{
    public class PluginMain : IFileToPDFPlugin
    {
        #region Properties
        public string Name
        {
            get { return "XML Notifications"; }
        }
        #endregion // Properties

        #region Public Methods
        /// <summary>
        /// Settings is created before the handlers are attached, so both handlers always find it
        /// set; the method always reports success.
        /// </summary>
        public bool Load(IFileToPDFInstance fileToPDFInstance)
        {
            this.fileToPDFInstance = fileToPDFInstance;
            fileToPDFInstance.Write(String.Format("Load plugin: {0} (v{1})", Name, Assembly.GetExecutingAssembly().GetName().Version));

            settings = new Settings(fileToPDFInstance);

            fileToPDFInstance.pluginLoadSettings += new EventHandler<LoadSettingsEventArgs>(fileToPDFInstance_pluginLoadSettings);
            fileToPDFInstance.pluginNotification += new EventHandler<NotificationEventArgs>(fileToPDFInstance_pluginNotification);

            return true;
        }

        /// <summary>
        /// Removing a freshly created delegate works because delegates compare equal when they have
        /// the same target and method.
        /// </summary>
        public void Unload()
        {
            fileToPDFInstance.pluginLoadSettings -= new EventHandler<LoadSettingsEventArgs>(fileToPDFInstance_pluginLoadSettings);
            fileToPDFInstance.pluginNotification -= new EventHandler<NotificationEventArgs>(fileToPDFInstance_pluginNotification);
        }
        #endregion // Public Methods

        #region Private Methods
        /// <summary>
        /// Settings from other file types, or with no XML document, are ignored and the defaults
        /// stay in place.
        /// </summary>
        private void fileToPDFInstance_pluginLoadSettings(object sender, LoadSettingsEventArgs loadSettingsEventArgs)
        {
            if (loadSettingsEventArgs.SettingsFileType == SettingsFileType.XmlFile && loadSettingsEventArgs.SettingsXMLDoc != null)
            {
                settings.LoadFromXmlNode( loadSettingsEventArgs.SettingsXMLDoc );
            }
        }

        private void fileToPDFInstance_pluginNotification(object sender, NotificationEventArgs evArgs)
        {
            // Kept in a field because CreateXMLDoc reads the document task from it rather than
            // from a parameter, so this must run before the switch.
            this.evArgs = evArgs;


            switch (evArgs.MessageId)
            {
                // Reset the XML Doc and controller file path as we are at the start of processing a new file
                case MessageId.BeforePageGeneration:
                // Dropping the cached document makes the next message that reaches the default
                // branch rebuild it from the template, using the page count at that moment.
                case MessageId.BeforeCopyOutput:
                case MessageId.AfterCopyOutput:
                    ctrlXmlDoc = null;
                    ctrlXmlFilePath = String.Empty;
                    break;

                // UserEnd writes nothing to the control file but still reaches the event
                // signalling below.
                case MessageId.UserEnd:
                    break;

                default:
                    String dynamicXMLControlPath = settings.NotificationControlFilePath;
                    // NotificationControlFilePath returns null when the host cannot resolve the
                    // path, and null or empty skips the write.
                    if (!String.IsNullOrEmpty(dynamicXMLControlPath))
                    {
                        // A relative path is made absolute against the process's current
                        // directory.
                        ctrlXmlFilePath = Path.GetFullPath(dynamicXMLControlPath);
                        FlushXMLData(evArgs, ctrlXmlFilePath);
                    }
                    break;
            }

            /* Check if we can fire the corresponding message */
            String eventKey = evArgs.MessageId.ToString();
            // Keys are the MessageId names as written, so an element such as <AfterCopyOutput>
            // under Events matches that message.
            if (settings.WindowsEvents.ContainsKey(eventKey))
            {
                String eventName = fileToPDFInstance.ResolveSyntax(settings.WindowsEvents[eventKey]);
                if (!String.IsNullOrEmpty(eventName))
                {
                    // OpenEvent only opens an event that already exists; if no other process has
                    // created one with this name, it returns zero and nothing is signalled.
                    IntPtr hEvent = OpenEvent(EVENT_MODIFY_STATE, false, eventName);
                    if (hEvent != IntPtr.Zero)
                    {
                        // The handle is closed right after signalling, so no handle is kept
                        // between notifications.
                        SetEvent(hEvent);
                        CloseHandle(hEvent);
                    }
                }
            }
        }
        #endregion // Private Methods

        #region XML creation, manipulation and flush to files
        /// <summary>
        /// Only child elements already present in the template are changed; Error is written only
        /// when the task has a non-empty error report, joined with ';'.
        /// </summary>
        void SetDocumentXML(XmlDocument xmlDoc, DocumentTask documentTask)
        {
            XmlNode nodeMain =  xmlDoc.SelectSingleNode(DocumentXmlPath);

            if( nodeMain != null)
            {
                SetXMLElement(nodeMain, "State", GetXMLStateRepresentation(documentTask.State));
                SetXMLElement(nodeMain, "Input", GetXMLPathRepresentation(documentTask.InputFilePath));
                SetXMLElement(nodeMain, "Output", GetXMLPathRepresentation(documentTask.OutputPDFFilePath));

                String errorRep = documentTask.GetErrorReport(";");
                if( !String.IsNullOrEmpty(errorRep))
                {
                    SetXMLElement(nodeMain, "Error", GetXMLMessageRepresentation(errorRep));
                }
            }
        }

        /// <summary>
        /// Returns true whenever the target node exists, even if setting InnerXml threw on bad
        /// markup and the old content stayed.
        /// </summary>
        bool SetXMLElement(XmlNode parentNode, String XMLPath, String innerXML)
        {
            if (parentNode != null)
            {
                XmlNode docNode = parentNode.SelectSingleNode(XMLPath);
                if (docNode != null)
                {
                    try
                    {
                        docNode.InnerXml = innerXML;
                    }
                    catch
                    {
                    }

                    return true;
                }
            }

            return false;
        }

        void SetPageXML(PageTask pageTask)
        {
            // For page 3 this yields "FileToPDFControl/Document/Pages/Page3"; if no such node
            // exists, SetXMLElement gets null and returns false.
            String xmlPageTag = String.Format(PageXmlPath, pageTask.PageNumber);
            XmlNode nodeMain = ctrlXmlDoc.SelectSingleNode(xmlPageTag);

            SetXMLElement(nodeMain, "State", GetXMLStateRepresentation(pageTask.State));
        }

        String GetXMLStateRepresentation(TaskState state)
        {
            // The "d" format writes the enum's numeric value, not its name.
            return state.ToString("d");
        }

        String GetXMLPathRepresentation(String path)
        {
            // The path goes into InnerXml, so a bare '&' would be invalid markup; "a&b.pdf"
            // becomes "<Path>a&amp;b.pdf</Path>".
            path = path.Replace("&", "&amp;");

            return String.Format("<Path>{0}</Path>", path);
        }

        String GetXMLMessageRepresentation(String msg)
        {
            // Messages are escaped for &, < and > so free error text stays a single text node,
            // e.g. "a<b" is stored as "a&lt;b".
            msg = msg.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

            return String.Format("<Message>{0}</Message>", msg);
        }

        /// <summary>
        /// The whole document is saved on every call, so the file always shows the state after the
        /// latest notification.
        /// </summary>
        void FlushXMLData(NotificationEventArgs evArgs, String xmlFilePath)
        {
            // Startup processing - create our xml file here
            if (ctrlXmlDoc == null)
            {
                ctrlXmlDoc = CreateXMLDoc();
            }

            if (ctrlXmlDoc != null && !String.IsNullOrEmpty(xmlFilePath))
            {
                if (evArgs.DocumentTask != null)
                {
                    SetDocumentXML(ctrlXmlDoc, evArgs.DocumentTask);
                }

                if (evArgs.PageTask != null)
                {
                    SetPageXML(evArgs.PageTask);
                }

                FlushXMLControlFile(xmlFilePath);
            }
        }

        /// <summary>
        /// Returns whether the save succeeded; a failure to create the folder is ignored, and the
        /// save that follows may then fail.
        /// </summary>
        bool FlushXMLControlFile(String fullPath)
        {
            bool isFlushed = false;

            /* Before flush to file create the dir to store the XML file, if not exist */
            if (settings.CreateFolders)
            {
                try
                {
                    // For "C:\out\ctrl.xml" this gives "C:\out", the folder that is created if
                    // missing.
                    String directory = Path.GetDirectoryName(fullPath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                }
                catch (Exception)
                {
                }
            }

            /* Flush to Xml file */
            if (!String.IsNullOrEmpty(fullPath))
            {
                try
                {
                    // Save overwrites any existing file at this path.
                    ctrlXmlDoc.Save(fullPath);
                    isFlushed = true;
                }
                catch
                {
                    isFlushed = false;
                }
            }

            return isFlushed;
        }

        /// <summary>
        /// Loads the embedded template, fills the document fields, then adds a count attribute and
        /// one Page element per page; a PageCount of 2 adds Page1 and Page2, each with the numeric
        /// NotStarted state.
        /// </summary>
        XmlDocument CreateXMLDoc()
        {
            Stream xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FileToPDF.Plugin.Notification.ControlTemplate.xml");

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // The using block disposes the resource stream once the template has been read.
                using (xmlStream)
                {
                    xmlDoc.Load(xmlStream);
                }
            }
            catch
            {
            }

            if (xmlDoc != null && evArgs.DocumentTask != null)
            {
                SetDocumentXML(xmlDoc, evArgs.DocumentTask);

                XmlNode pagesNode = xmlDoc.SelectSingleNode(PagesXmlPath);

                XmlAttribute countAttr = xmlDoc.CreateAttribute("count");
                countAttr.InnerText = evArgs.DocumentTask.PageCount.ToString();
                pagesNode.Attributes.Append( countAttr );

                // Page numbers run from 1 to PageCount, matching the Page{0} paths that SetPageXML
                // looks up.
                for (int index = 1; index <= evArgs.DocumentTask.PageCount; index++)
                {
                    XmlElement pageElem = xmlDoc.CreateElement( String.Format( PageXMLTag, index ) );
                    pageElem.InnerXml = String.Format("<State>{0}</State>", GetXMLStateRepresentation(TaskState.NotStarted));
                    pagesNode.AppendChild(pageElem);
                }
            }

            return xmlDoc;
        }
        #endregion // XML Creation and manipulation and flush to files

        #region Win32 methods
        /// <summary>
        /// With CharSet.Auto the name is marshalled for the platform's native call, which is the
        /// Unicode form on current Windows.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll")]
        private static extern bool SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// The access right that SetEvent needs; no wait right is asked for because this plugin
        /// only signals.
        /// </summary>
        private const uint EVENT_MODIFY_STATE = 0x00000002;
        #endregion // Win32 methods

        #region Member Variables
        private IFileToPDFInstance fileToPDFInstance;
        private Settings settings;

        /// <summary>
        /// Holds the control document for the file being processed; null between files until the
        /// next write rebuilds it.
        /// </summary>
        private XmlDocument ctrlXmlDoc;
        private String ctrlXmlFilePath = String.Empty;
        /// <summary>
        /// The latest notification, shared with CreateXMLDoc.
        /// </summary>
        private NotificationEventArgs evArgs;

        private const String DocumentXmlPath = "FileToPDFControl/Document";
        private const String PagesXmlPath = "FileToPDFControl/Document/Pages";

        /// <summary>
        /// PageXMLTag names the element that CreateXMLDoc creates; PageXmlPath is the full path
        /// SetPageXML uses to find it again.
        /// </summary>
        private const String PageXMLTag = "Page{0}";
        private const String PageXmlPath = "FileToPDFControl/Document/Pages/Page{0}";
        #endregion // Member Variables
    }

    /// <summary>
    /// Keeps the raw text from the Notifications settings and resolves it through the host each
    /// time a property is read, so the resolved values can change between notifications.
    /// </summary>
    public class Settings
    {
        #region Public Methods
        public Settings(IFileToPDFInstance fileToPDFInstance)
        {
            this.fileToPDFInstance = fileToPDFInstance;
        }

        public void LoadFromXmlNode(XmlNode xmlMainNode)
        {
            XmlNode xmlNotificationNode = null;
            // The leading '/' makes this XPath start at the document root, whatever node is passed
            // in.
            xmlNotificationNode = xmlMainNode.SelectSingleNode("/FileToPDF/ApplicationSettings/Notifications");
            if (xmlNotificationNode != null)
            {
                XmlNode xmlNode = null;

                // Setup our notification control file location
                xmlNode = xmlNotificationNode.SelectSingleNode("File/Path");
                if (xmlNode != null)
                {
                    notificationControlFilePathSyntax = xmlNode.InnerText;
                }

                xmlNode = xmlNotificationNode.SelectSingleNode("File/CreateFolders");
                if (xmlNode != null)
                {
                    createFolders = xmlNode.InnerText;
                }

                // Setup our notification events
                xmlNode = xmlNotificationNode.SelectSingleNode("Events");
                if (xmlNode != null)
                {
                    foreach (XmlNode childNode in xmlNode.ChildNodes)
                    {
                        // Each child element's name becomes a key, so a repeated name makes
                        // Dictionary.Add throw ArgumentException, as does loading a settings
                        // document a second time with the same events.
                        windowsEvents.Add(childNode.Name, childNode.InnerText);
                    }
                }
            }
        }
        #endregion // Public Methods

        #region Properties
        /// <summary>
        /// The stored text is resolved by the host on every read, with false passed along with it.
        /// </summary>
        public bool CreateFolders
        {
            get {
                return fileToPDFInstance.ResolveSyntax(createFolders, false);
            }
        }
        public String NotificationControlFilePath
        {
            get
            {
                String notificationControlFilePath;
                // Null, not the empty string, is returned when the host reports that resolution
                // failed.
                if (fileToPDFInstance.ResolveSyntax(notificationControlFilePathSyntax, out notificationControlFilePath) == true)
                {
                    return notificationControlFilePath;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary; values are unresolved names that the notification handler
        /// resolves before opening an event.
        /// </summary>
        public Dictionary<String, String> WindowsEvents
        {
            get { return windowsEvents; }
        }
        #endregion // Properties

        #region Member Variables
        private IFileToPDFInstance fileToPDFInstance;

        /// <summary>
        /// Both strings stay empty when the settings have no matching elements, and an empty path
        /// then means no control file is written.
        /// </summary>
        private String createFolders = String.Empty;
        private String notificationControlFilePathSyntax = String.Empty;
        private Dictionary<String, String> windowsEvents = new Dictionary<string, string>();
        #endregion // Member Variables
    }
}
