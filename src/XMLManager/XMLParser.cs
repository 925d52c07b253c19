using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public static class XMLParser
    {
        public static object ParseXML(string file, Type objType)
        {
            using (var stream = File.OpenRead(file))
            {
                return new XmlSerializer(objType).Deserialize(stream);
            }
        }
    }
}
