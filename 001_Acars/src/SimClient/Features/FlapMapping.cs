/*
 * One flap position: a non-negative index, a name and an ignore flag.
 */
using System.ComponentModel.DataAnnotations;

namespace Acars.SimClient.Features;

public struct FlapMapping {
    [Range(0, int.MaxValue)]
    public int Index { get; set; }

    public string Name { get; set; }
    public bool Ignore { get; set; }
}
