// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey) on builds that are
// not for Windows. Every key is a folder under $REGISTRY_ROOT/HKEY_LOCAL_MACHINE, the key path split
// on '\'; every string value is a file named after the value, holding its text. A missing folder or
// file gives null, as the registry does. Only the members that the agents call are here.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new(Path.Combine(Environment.GetEnvironmentVariable("REGISTRY_ROOT") ?? "", "HKEY_LOCAL_MACHINE"));
}

public sealed class RegistryKey : IDisposable
{
    private readonly string m_folder;

    internal RegistryKey(string folder) => m_folder = folder;

    public RegistryKey? OpenSubKey(string name)
    {
        var folder = Path.Combine([m_folder, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    public object? GetValue(string? name)
    {
        var file = Path.Combine(m_folder, name ?? "");
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public void Dispose()
    {
    }
}
