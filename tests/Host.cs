/*
 * Gives the tests a unique temporary folder per call and a settings file that wraps a given
 * ApplicationSettings fragment. Together these let any test load a plugin into a fresh instance.
 */
using System;
using System.IO;
using FileToPDF;

namespace FileToPDF.Tests
{
    // Joins a plugin to the host's instance and loads an XML settings file, as the host does.
    static class Host
    {
        /// <summary>
        /// sample.pdf is expected beside the test assembly.
        /// </summary>
        public static readonly string SamplePdf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.pdf");

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "FileToPDFTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string WriteSettings(string folder, string applicationSettings)
        {
            string path = Path.Combine(folder, "Settings.xml");
            File.WriteAllText(path, "<FileToPDF><ApplicationSettings>" + applicationSettings + "</ApplicationSettings></FileToPDF>");
            return path;
        }

        public static FileToPDFInstance Load(IFileToPDFPlugin plugin, string folder, string applicationSettings)
        {
            FileToPDFInstance instance = new FileToPDFInstance();
            // The plugin must report success from Load, and Load runs before LoadSettings, in the
            // same order the example host uses.
            Xunit.Assert.True(plugin.Load(instance));
            instance.LoadSettings(WriteSettings(folder, applicationSettings));
            return instance;
        }
    }
}
