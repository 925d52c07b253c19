/*
 * The pattern object; DalSave stores its XML in tblPatternInfo under Name.
 */
namespace XMLManager
{
    public class Pattern
    {
        public string Name { get; set; }
    }
}
