using System.Globalization;
using System.Xml;

using FileToPDF;


namespace FileToPDF.Plugin.PDFRendering
{
    /// <summary>
    /// Holds the rendering options. Defaults apply until LoadFromXmlNode overrides them from the
    /// host settings file.
    /// </summary>
    public class Settings
    {
        IFileToPDFInstance fileToPDFInstance;

        ///<summary>Specify the Rendering resolution for pdf rendering engine (defaults to 200.0f).</summary>
        public float RenderResolution { get; set; }

        ///<summary>Specifies whether the rendering engine should render pages as black and white images.
        ///Set this flag to false to render pages in colour.
        ///</summary>
        ///<remarks>Specify the MonochromaticRenderFlag for pdf rendering engine (defaults to true).</remarks>
        public bool MonochromaticRenderFlag { get; set; }

        public Settings(IFileToPDFInstance fileToPDFInstance)
        {
            this.fileToPDFInstance = fileToPDFInstance;
            
            this.RenderResolution = 200f;
            this.MonochromaticRenderFlag = true;
        }

        public void LoadFromXmlNode(XmlNode xmlMainNode)
        {
            XmlNode applicationSettingsNode = null;
            // The path is absolute, so it is resolved from the document root whichever node is
            // passed in.
            applicationSettingsNode = xmlMainNode.SelectSingleNode("/FileToPDF/ApplicationSettings");

            if (applicationSettingsNode != null)
            {
                XmlNode sectionNode = null;

                // Rendering
                sectionNode = applicationSettingsNode.SelectSingleNode("Rendering/Resolution");
                float renderResolution;
                // A missing or unparsable value keeps the current resolution. The settings file
                // writes a decimal point whatever the machine's culture, e.g. "150.5".
                if ((sectionNode != null) && float.TryParse(sectionNode.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out renderResolution))
                {
                    this.RenderResolution = renderResolution;
                }

                sectionNode = applicationSettingsNode.SelectSingleNode("Rendering/BWFlag");
                if (sectionNode != null)
                {
                    bool bwFlag = true;
                    // If parsing fails, TryParse sets bwFlag to false. So an unrecognised value
                    // such as "yes" switches to colour rendering, not to the default.
                    bool.TryParse(sectionNode.InnerText, out bwFlag);
                    this.MonochromaticRenderFlag = bwFlag;
                }
            }
        }
    }
}
