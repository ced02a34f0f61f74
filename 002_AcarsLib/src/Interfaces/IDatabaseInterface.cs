using AcarsLib.Models;

namespace AcarsLib.Interfaces
{
    /// <summary>
    /// Storage of models by table and id; the program's DatabaseInterface implements it.
    /// </summary>
    public interface IDatabaseInterface
    {
        T Get<T>(string tableName, int id);

        void Save<T>(string tableName, int id, T obj) where T : Model;
    }
}
