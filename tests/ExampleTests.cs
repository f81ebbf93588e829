/*
 * Runs the example host end to end on sample.pdf with the Settings.xml shipped beside the tests.
 * It then checks the per-page text files, the control XML and the output copy that the plugins and
 * the host leave behind.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace FileToPDF.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void TheExampleHostRunsTheSamplePdfThroughThePlugins()
        {
            string folder = Host.NewFolder();
            string settings = Path.Combine(folder, "Settings.xml");
            // The shipped settings' "out/" paths are redirected into a fresh temporary folder, so
            // runs never share output.
            File.WriteAllText(settings, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml")).Replace("out/", folder + "/"));
            string output = Path.Combine(folder, "output.pdf");

            Assert.Equal(0, FileToPDF.Example.Program.Main(new[] { settings, Host.SamplePdf, output }));

            // The file names come from the input's name, "sample". A State of "2" is
            // TaskState.Completed.
            Assert.Contains("Hello first page", File.ReadAllText(Path.Combine(folder, "sample_1.txt")));
            Assert.Contains("Second sample page", File.ReadAllText(Path.Combine(folder, "sample_2.txt")));
            XmlDocument control = new XmlDocument();
            control.Load(Path.Combine(folder, "sample.xml"));
            Assert.Equal("2", control.SelectSingleNode("FileToPDFControl/Document/Pages/Page1/State").InnerText);
            Assert.Equal("2", control.SelectSingleNode("FileToPDFControl/Document/Pages/Page2/State").InnerText);
            // The output must be a byte-for-byte copy of the input.
            Assert.Equal(File.ReadAllBytes(Host.SamplePdf), File.ReadAllBytes(output));
        }
    }
}
