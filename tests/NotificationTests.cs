/*
 * Drives the Notification plugin through the instance. It checks the control XML written for each
 * input file: its document fields, its page states and the reset on a new run. It also checks that
 * a message posts only the named event mapped to it. Named events are POSIX named semaphores
 * opened through libc, so that test needs a Unix-like system.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using FileToPDF.Plugin.Notification;
using Xunit;

namespace FileToPDF.Tests
{
    public class NotificationTests
    {
        private readonly string folder = Host.NewFolder();

        private FileToPDFInstance Load(string events)
        {
            // One control file per input is written under a "ctrl" subfolder. The Events element
            // maps message names to event names.
            return Host.Load(new PluginMain(), folder, string.Format("<Notifications><File><Path>{0}</Path><CreateFolders>true</CreateFolders></File><Events>{1}</Events></Notifications>",
                Path.Combine(folder, "ctrl", "{InputFileName}.xml"), events));
        }

        private XmlDocument ControlFile(string name)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(folder, "ctrl", name + ".xml"));
            return xmlDoc;
        }

        [Fact]
        public void TheControlFileHoldsTheDocumentAndItsPages()
        {
            FileToPDFInstance instance = Load("");
            // The "&" in the input name and the "<" and "&" in the error text check that the
            // written XML stays loadable and reads back unchanged.
            DocumentTask document = new DocumentTask { InputFilePath = "/in/a&b.pdf", OutputPDFFilePath = "/out/a.pdf", PageCount = 2, State = TaskState.InProgress };
            document.AddError("page 1: x < y & z");
            instance.Notify(MessageId.OCRPageTextRecieved, document, new PageTask { PageNumber = 1, State = TaskState.Completed });

            XmlNode node = ControlFile("a&b").SelectSingleNode("FileToPDFControl/Document");
            // "1" is InProgress. Page1 is "2" (Completed), and Page2 is "0" (NotStarted) because
            // only page 1 was notified. Both page nodes still exist because PageCount is 2.
            Assert.Equal("1", node.SelectSingleNode("State").InnerText);
            Assert.Equal("/in/a&b.pdf", node.SelectSingleNode("Input/Path").InnerText);
            Assert.Equal("/out/a.pdf", node.SelectSingleNode("Output/Path").InnerText);
            Assert.Equal("page 1: x < y & z", node.SelectSingleNode("Error/Message").InnerText);
            Assert.Equal("2", node.SelectSingleNode("Pages/@count").Value);
            Assert.Equal("2", node.SelectSingleNode("Pages/Page1/State").InnerText);
            Assert.Equal("0", node.SelectSingleNode("Pages/Page2/State").InnerText);
        }

        [Fact]
        public void BeforePageGenerationStartsAFreshDocument()
        {
            FileToPDFInstance instance = Load("");
            // A first run with two pages has already written a.xml.
            instance.Notify(MessageId.OCRPageTextRecieved, new DocumentTask { InputFilePath = "/in/a.pdf", OutputPDFFilePath = "/out/a.pdf", PageCount = 2 }, new PageTask { PageNumber = 1 });
            DocumentTask document = new DocumentTask { InputFilePath = "/in/a.pdf", OutputPDFFilePath = "/out/a.pdf", PageCount = 3 };
            // The new run's BeforePageGeneration must replace the earlier document. Pages then
            // reports 3 and holds exactly three children, with nothing left from the two-page run.
            instance.Notify(MessageId.BeforePageGeneration, document, null);
            instance.Notify(MessageId.OCRPageTextRecieved, document, new PageTask { PageNumber = 1 });

            XmlNode pages = ControlFile("a").SelectSingleNode("FileToPDFControl/Document/Pages");
            Assert.Equal("3", pages.Attributes["count"].Value);
            Assert.Equal(3, pages.ChildNodes.Count);
        }

        [Fact]
        public void AMessagePostsTheEventNamedForItOnlyWhereAProcessCreatedIt()
        {
            string name = "FileToPDFTest" + Guid.NewGuid().ToString("N");
            // Creates the semaphore with O_CREAT, owner read and write access (0x180 is octal
            // 0600) and a value of 0. POSIX names start with "/".
            IntPtr sem = sem_open("/" + name, 0x40 /* O_CREAT */, 0x180, 0);
            try
            {
                // UserEnd maps to the semaphore just created. AfterCopyOutput maps to a name no
                // process created, and BeforeCopyOutput has no entry. So only UserEnd can post,
                // which gives a value of 1.
                FileToPDFInstance instance = Load(string.Format("<UserEnd>{0}</UserEnd><AfterCopyOutput>{0}Missing</AfterCopyOutput>", name));
                instance.Notify(MessageId.AfterCopyOutput, null, null);
                instance.Notify(MessageId.BeforeCopyOutput, null, null);
                instance.Notify(MessageId.UserEnd, null, null);

                int value;
                sem_getvalue(sem, out value);
                Assert.Equal(1, value);
            }
            finally
            {
                // The name is unlinked even when an assertion fails, so no semaphore outlives the
                // test.
                sem_unlink("/" + name);
            }
        }

        [DllImport("libc")]
        private static extern IntPtr sem_open(string name, int oflag, int mode, int value);

        [DllImport("libc")]
        private static extern int sem_getvalue(IntPtr sem, out int value);

        [DllImport("libc")]
        private static extern int sem_unlink(string name);
    }
}
