using LiteDB;

namespace Acars.Database;

public static class Migrations
{
    public static void RunMigrations(LiteDatabase connection)
    {
        // UserVersion is 0 for a new database. Add a case per version that upgrades the schema and
        // bumps UserVersion.
        var currentVersion = connection.UserVersion;
        switch (currentVersion)
        {
            default:
                // new migrations move here when needed.
                break;
        }
        
        connection.Checkpoint(); // flush any temp log files to db.
    }
    
}
