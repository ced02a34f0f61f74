/*
 * Builds a logs payload from the pirep's log entries that are not yet exported, converting each to
 * an AcarsDto when serialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

public class AcarsLogDto : AbstractAcarsUpdate
{
    public AcarsLogDto(Pirep pirep)
    {
        Acars = pirep.Logs.FindAll(a => !a.Exported);
    }

    [JsonPropertyName("logs")]
    public List<AcarsDto> Logs => Acars.ConvertAll(a => AcarsDto.Create(a));
}
