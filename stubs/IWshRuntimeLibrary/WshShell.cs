// Stand-in for the Windows Script Host interop (IWshRuntimeLibrary). Windows Script Host is a
// host program and is not rebuilt: these are plain interfaces with the members ConfigWindow
// uses. The shell object that ConfigWindow creates from its CLSID does not implement them, so the
// cast fails and "Create shortcut" logs the error instead of writing a .lnk file.
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string pathLink);
    }

    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }
}
