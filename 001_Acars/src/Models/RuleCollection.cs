/*
 * List of rules that can be indexed by RemoteId. The string indexer returns null when no rule has
 * that id.
 */
using System.Collections.Generic;
using LiteDB;
using NLog;

namespace Acars.Models;

public class RuleCollection : List<Rule>
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    public static object Lock = new();

    [BsonIgnore]
    public Rule this[string id]
    {
        get => Find(r => r.RemoteId == id);
    }
}
