/*
 * The template object; DalSave stores its XML in tblTemplateInfo under Name.
 */
namespace XMLManager
{
    public class Template
    {
        public string Name { get; set; }
    }
}
