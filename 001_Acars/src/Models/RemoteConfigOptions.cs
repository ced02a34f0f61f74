using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Acars.Models;

/// <summary>
/// The model for a returned configuration option
/// </summary>
public class RemoteConfigOption
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("value")]
    public string Value { get; set; }
}

/// <summary>
/// The model for a collection of returned configuration options
/// </summary>
public class RemoteConfigOptionCollection : List<RemoteConfigOption>
{
    /// <summary>
    /// Returns null when no option has this id; with duplicate ids the first in list order wins,
    /// matched case-sensitively.
    /// </summary>
    public RemoteConfigOption this[string id] => Find(config => config.Id == id);
}
