using LiteDB;

namespace Acars.Models;

public class PirepFieldCollection : List<PirepField>
{
    /// <summary>
    /// The field with this name, or null.
    /// </summary>
    [BsonIgnore]
    public PirepField this[string name] => Find(f => f.Name == name);
}
