/*
 * Loads and saves all subfleets as one "subfleets" table through the injected database wrapper,
 * copying loaded rows into a SubfleetCollection.
 */
using System.Collections.Generic;
using Acars.Database;
using Acars.Models;
using Acars.Services.Interface;

namespace Acars.Services;

public class SubfleetService : ISubfleetService {
    public SubfleetService(DatabaseInterface database) {
        _database = database;
    }

    private readonly DatabaseInterface _database;

    private const string _tableName = "subfleets";

    public SubfleetCollection Load() {
        List<Subfleet> fleets = _database.LoadAsList<Subfleet>(_tableName);

        SubfleetCollection result = new ();
        result.AddRange(fleets);

        return result;
    }

    public void Save(SubfleetCollection subfleets) {
        // The collection is handed to the database as a whole under the same table name Load reads
        // from.
        _database.SaveCollection<Subfleet>(_tableName, subfleets);
    }
}
