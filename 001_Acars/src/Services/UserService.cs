/*
 * Keeps a single user record in the "users" table: Load returns the first stored entry, and Save
 * pins the record to Id 1, updating that row or inserting it.
 */
using System;
using Acars.Database;
using Acars.Models;
using Acars.Services.Interface;
using LiteDB;
using NLog;

namespace Acars.Services;

public class UserService : IUserService {
    public UserService(DatabaseInterface database) {
        _database = database;
    }

    private readonly DatabaseInterface _database;

    private const string _tableName = "users";

    public User Load() {
        ILiteCollection<User> col = _database.GetCollection<User>(_tableName);
        return _database.GetFirstEntryFromCollection(col);
    }

    public void Save(User user) {
        ILiteCollection<User> col = _database.GetCollection<User>(_tableName);

        // Fixing the Id makes every Save target the same row, which the lookup below checks for.
        user.Id = 1;

        try {
            if (col.FindOne(x => x.Id == 1) is not null) {
                col.Update(user);
            }
            else {
                col.Insert(user);
            }
        }
        catch (Exception) {
            // The failing user is logged as C# source before the exception is rethrown.
            var dump = ObjectDumper.Dump(user, DumpStyle.CSharp);
            Log.Info(dump);

            throw;
        }
    }

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
}
