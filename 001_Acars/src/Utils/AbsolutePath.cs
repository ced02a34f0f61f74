using System.IO;

namespace Acars.Utils;

/// <summary>
/// A full file-system path; <c>/</c> appends a part.
/// </summary>
public class AbsolutePath
{
    private readonly string _path;

    public AbsolutePath(string path)
    {
        _path = Path.GetFullPath(path);
    }

    public bool Exists => File.Exists(_path) || Directory.Exists(_path);

    public static AbsolutePath operator /(AbsolutePath left, string right) => new(Path.Combine(left._path, right));

    public static implicit operator AbsolutePath(string path) => path == null ? null : new AbsolutePath(path);

    public static implicit operator string(AbsolutePath path) => path?._path;

    public override string ToString() => _path;
}
