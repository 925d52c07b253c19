/*
 * Binds DataFileDal to tblTagInfo, so tag rows are listed and deleted by name.
 */
namespace DataAccessLayer
{
    public class TagTable : DataFileRow
    {
    }

    public class TagDal : DataFileDal<TagTable>
    {
        public TagDal(string connectionString) : base(connectionString, "tblTagInfo")
        {
        }
    }
}
