using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public static class XMLGenerator
    {
        public static void SaveXML(string file, object data, Type objType)
        {
            using (var stream = File.Create(file))
            {
                new XmlSerializer(objType).Serialize(stream, data);
            }
        }
    }
}
