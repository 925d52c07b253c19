using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public static class XMLGenerator
    {
        public static void SaveXML(string file, object data, Type objType)
        {
            // Shares reading, so a parse of the same file that is under way does not stop the save.
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                new XmlSerializer(objType).Serialize(stream, data);
            }
        }
    }
}
