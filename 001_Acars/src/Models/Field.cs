namespace Acars.Models;

/// <summary>
/// A name and value pair, such as a flight plan's field.
/// </summary>
public class Field
{
    public Field()
    {
    }

    public Field(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; set; }
    public string Value { get; set; }
}
