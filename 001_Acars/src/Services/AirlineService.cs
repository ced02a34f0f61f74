/*
 * Loads and saves the airline list through the shared database interface, always using the
 * "airlines" table. Load wraps the stored rows in a new AirlineCollection, and Save writes a whole
 * collection back to that table.
 */
using Acars.Database;
using Acars.Models;
using Acars.Services.Interface;

namespace Acars.Services;

public class AirlineService : IAirlineService
{
    private readonly DatabaseInterface _databaseInterface;
    private const string _tableName = "airlines";

    public AirlineService(DatabaseInterface databaseInterface)
    {
        _databaseInterface = databaseInterface;
    }

    public AirlineCollection Load()
    {
        var airlineList = _databaseInterface.LoadAsList<Airline>(_tableName);
        var collection = new AirlineCollection();
        collection.AddRange(airlineList);
        return collection;
    }

    public void Save(AirlineCollection airlines)
    {
        _databaseInterface.SaveCollection<Airline>(_tableName, airlines);
    }
}
