/*
 * Writes reglages.txt under a new XDG_CONFIG_HOME, then calls Langue's private static Detecter by
 * reflection to see which language it picks.
 */
using System.Reflection;

namespace WelleFen.Lanceur.Tests;

public class LangueTests : IDisposable
{
    private readonly string _config = Path.Combine(Path.GetTempPath(), "wellefen-config-" + Guid.NewGuid().ToString("N"));

    private string Detecter(string dossier, string reglages)
    {
        Directory.CreateDirectory(Path.Combine(_config, dossier));
        File.WriteAllText(Path.Combine(_config, dossier, "reglages.txt"), reglages);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        // Detecter takes no arguments, so Invoke gets null for both the target and the parameters.
        return (string)typeof(Langue).GetMethod("Detecter", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
    }

    [Fact]
    public void LitLaLangueDesReglages()
    {
        // The RedLineOps file written here is still present during the second call.
        Assert.Equal("es", Detecter("RedLineOps", "langue=es"));
        // Le fichier WELLEFEN passe avant ; une valeur inconnue n'arrête pas la recherche.
        Assert.Equal("fr", Detecter("WELLEFEN", "volume=3\nlangue = FR\nlangue=fr\nlangue=es"));
    }

    public void Dispose()
    {
        // Unset so that later tests do not read this folder; each test instance has its own config
        // folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        try { Directory.Delete(_config, true); } catch { }
    }
}
