/*
 * Binds DataFileDal to tblPatternInfo, so pattern rows are listed and deleted by name.
 */
namespace DataAccessLayer
{
    public class PatternTable : DataFileRow
    {
    }

    public class PatternDal : DataFileDal<PatternTable>
    {
        public PatternDal(string connectionString) : base(connectionString, "tblPatternInfo")
        {
        }
    }
}
