using System.IO;
using System.Xml.Serialization;
using EmdsForArcGisPro3.Controls.Models;

namespace EmdsForArcGisPro3.Models
{
    /// <summary>
    /// The levels of a CDP model file, as the CDP viewer lists them.
    /// </summary>
    [XmlRoot("CDP")]
    public class CdpxFormat
    {
        [XmlElement("HLevels")]
        public HLevels HLevels { get; set; }

        public static CdpxFormat LoadFromXml(string fileName)
        {
            using var stream = File.OpenRead(fileName);
            return (CdpxFormat)new XmlSerializer(typeof(CdpxFormat)).Deserialize(stream);
        }
    }
}
