/*
 * Reports this assembly's informational version, passed through SemVersion.Parse, as the version
 * sent with every licensing request; if the attribute is absent, the null-forgiving access throws.
 */
using System.Reflection;
using ScreenRecorder.Updates;

namespace ScreenRecorder.Licensing;

public static class LicensingClientVersion
{
    public static string Current => SemVersion.Parse(
        typeof(LicensingClientVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
            .InformationalVersion).Value;
}
