/*
 * The tag object; DalSave stores its XML in tblTagInfo under Name.
 */
namespace XMLManager
{
    public class Tag
    {
        public string Name { get; set; }
    }
}
