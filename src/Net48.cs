using System.Reflection;

namespace WelleFen.Lanceur;

// Ce que .NET 6+ fournit et que net48 n'a pas.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48
{
    extension(Environment)
    {
        // Le lanceur lui-même : sous Mono, Process.MainModule désigne le runtime.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
