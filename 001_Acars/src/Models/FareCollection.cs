using LiteDB;

namespace Acars.Models;

public class FareCollection : List<Fare>
{
    /// <summary>
    /// The fare with this remote id, or null; it looks up by id, not by position.
    /// </summary>
    [BsonIgnore]
    public new Fare this[int remoteId] => Find(f => f.RemoteId == remoteId);
}
