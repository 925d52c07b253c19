/*
 * Binds DataFileDal to tblProfileInfo, so profile rows are listed and deleted by name.
 */
namespace DataAccessLayer
{
    public class ProfileTable : DataFileRow
    {
    }

    public class ProfileDal : DataFileDal<ProfileTable>
    {
        public ProfileDal(string connectionString) : base(connectionString, "tblProfileInfo")
        {
        }
    }
}
