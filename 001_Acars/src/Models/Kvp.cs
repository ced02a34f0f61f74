using Prism.Mvvm;

namespace Acars.Models;

/// <summary>
/// A named value shown in the data window; Value changes in place.
/// </summary>
public class Kvp : BindableBase
{
    private string _value;

    public Kvp(string name, string value)
    {
        Name = name;
        _value = value;
    }

    public string Name { get; }

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
}
