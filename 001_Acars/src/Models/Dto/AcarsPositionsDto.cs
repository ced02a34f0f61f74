/*
 * Selects the pirep's position entries that are not yet exported and serializes each as an
 * AcarsDto under the positions key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Acars.Models.Dto;

public class AcarsPositionsDto : AbstractAcarsUpdate
{
    public AcarsPositionsDto(Pirep pirep)
    {
        Acars = pirep.Acars.FindAll(a => !a.Exported);
    }

    [JsonPropertyName("positions")] public List<AcarsDto> Positions => Acars.ConvertAll(AcarsDto.Create);
}
