/*
 * Holds the database connection string, which defaults to empty.
 */
namespace Acars.Config;

public class DatabaseConfig
{
    public string ConnectionString { get; set; } = "";
}
