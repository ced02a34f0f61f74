using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

/// <summary>
/// Sends custom fields as a flat name-to-value map under "fields": the PIREP's fields that the
/// server does not have yet.
/// </summary>
public class PirepFieldListDto : AbstractAcarsUpdate
{
    private readonly List<PirepField> _pirepFields;

    public PirepFieldListDto(Pirep pirep)
    {
        _pirepFields = pirep.PirepFields.FindAll(f => !f.Exported);
        AddFields(_pirepFields);
    }

    [JsonPropertyName("fields")]
    public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();

    [JsonIgnore]
    public int Count => Fields.Count;

    /// <summary>
    /// When a name is repeated, the later value overwrites the earlier one, so every name
    /// appears only once.
    /// </summary>
    public void AddFields(IEnumerable<Field> fields)
    {
        foreach (var field in fields)
            Fields[field.Name] = field.Value;
    }

    public void AddFields(IEnumerable<PirepField> fields)
    {
        foreach (var field in fields)
            Fields[field.Name] = field.Value;
    }

    /// <summary>
    /// Call only after the server accepted the fields.
    /// </summary>
    public void MarkAsExported()
    {
        _pirepFields.ForEach(f => f.Exported = true);
    }
}
