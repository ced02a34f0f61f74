using System.IO;

namespace Acars.Utils;

/// <summary>
/// The folders and files the program uses. All of them lie under RootPath: the working directory,
/// or another folder that a caller sets before anything is read or written.
/// </summary>
public static class Files
{
    public static AbsolutePath RootPath { get; set; } = new(Directory.GetCurrentDirectory());

    public static AbsolutePath DataPath => RootPath / "data";

    public static AbsolutePath MyDocuments => RootPath / "documents";

    public static AbsolutePath ConfigPath => RootPath / "config";
}
