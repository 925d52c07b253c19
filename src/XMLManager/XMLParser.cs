using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public static class XMLParser
    {
        public static object ParseXML(string file, Type objType)
        {
            // Shares reading and writing, so a save of the same file can run meanwhile.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new XmlSerializer(objType).Deserialize(stream);
            }
        }
    }
}
