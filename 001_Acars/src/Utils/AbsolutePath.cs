using System.IO;

namespace Acars.Utils;

/// <summary>
/// A file-system path; <c>/</c> appends a part, and it converts to and from a string.
/// </summary>
public class AbsolutePath
{
    private string _path;

    public AbsolutePath(string path)
    {
        _path = path;
    }

    public bool Exists => File.Exists(_path) || Directory.Exists(_path);

    /// <summary>
    /// Replaces text in the path itself, such as a {LocalAppData} placeholder.
    /// </summary>
    public void Replace(string oldValue, string newValue)
    {
        _path = _path.Replace(oldValue, newValue);
    }

    public static AbsolutePath operator /(AbsolutePath left, string right) => new(Path.Combine(left._path, right));

    public static implicit operator AbsolutePath(string path) => path == null ? null : new AbsolutePath(path);

    public static implicit operator string(AbsolutePath path) => path?._path;

    public override string ToString() => _path;
}
