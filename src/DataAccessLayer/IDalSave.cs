/*
 * Implemented by DalSave: creates the database and tables, then saves data.
 */
namespace DataAccessLayer
{
    public interface IDalSave
    {
        void CreateRepository();
        void SaveData(object data, ref object recordsAffected);
    }
}
