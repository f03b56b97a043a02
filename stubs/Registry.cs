/*
 * Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), which throws off
 * Windows. Compiled into the tests in place of the framework's types, with only the members the app
 * calls. Keys and values live in memory for the life of the process; names ignore case as Windows'.
 */
namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey CurrentUser { get; } = new(@"HKEY_CURRENT_USER");

    public static RegistryKey LocalMachine { get; } = new(@"HKEY_LOCAL_MACHINE");
}

public sealed class RegistryKey : IDisposable
{
    private static readonly Dictionary<string, Dictionary<string, object>> Keys = new(StringComparer.OrdinalIgnoreCase);
    private readonly bool _writable;

    internal RegistryKey(string name, bool writable = true)
    {
        Name = name;
        _writable = writable;
        lock (Keys) Keys.TryAdd(name, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
    }

    public string Name { get; }

    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var path = Name + @"\" + name.Trim('\\');
        lock (Keys) return Keys.ContainsKey(path) ? new RegistryKey(path, writable) : null;
    }

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        var path = Name;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            _ = new RegistryKey(path += @"\" + part);
        return new RegistryKey(path, writable);
    }

    public RegistryKey CreateSubKey(string name) => CreateSubKey(name, true);

    public object? GetValue(string? name)
    {
        lock (Keys) return Keys[Name].TryGetValue(name ?? "", out var value) ? value : null;
    }

    public void SetValue(string? name, object value, RegistryValueKind kind)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (Keys) Keys[Name][name ?? ""] = value;
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (Keys)
        {
            if (!Keys[Name].Remove(name) && throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
        }
    }

    public void Dispose()
    {
    }
}
