/*
 * Binds DataFileDal to tblTemplateInfo, so template rows are listed and deleted by name.
 */
namespace DataAccessLayer
{
    public class TemplateTable : DataFileRow
    {
    }

    public class TemplateDal : DataFileDal<TemplateTable>
    {
        public TemplateDal(string connectionString) : base(connectionString, "tblTemplateInfo")
        {
        }
    }
}
