using System.Runtime.InteropServices;

/// <summary>
/// The shell's link object; cast to IShellLinkW and IPersistFile.
/// </summary>
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
class ShellLink { }
