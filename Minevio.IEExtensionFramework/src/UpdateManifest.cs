using System.IO;
using System.Xml.Serialization;

namespace Minevio.IEExtensionFramework
{
    /// <summary>
    /// The update manifest that the update url serves.
    /// </summary>
    public class UpdateManifest
    {
        public string Id { get; set; }
        public string MinimumClientVersion { get; set; }
        public string ClientUpdateUrl { get; set; }
        public string PackageVersion { get; set; }
        public string PackageUrl { get; set; }

        public static UpdateManifest Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (UpdateManifest)new XmlSerializer(typeof(UpdateManifest)).Deserialize(reader);
            }
        }
    }
}
