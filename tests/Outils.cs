/*
 * Essai gives each test a new temp folder and points WELLEFEN_LANCEUR_DOSSIER at its installe
 * subfolder. Servir serves the publie subfolder with ServeurMaj on a free loopback port and sets
 * Url; Lancer starts an executable with that Url; Dispose stops the server and deletes everything.
 * Tests do not run in parallel because each sets the same process-wide environment variables.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WelleFen.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelleFen.Lanceur.Tests;

// Dossier d'essai (WELLEFEN_LANCEUR_DOSSIER) et serveur de mises à jour stand-in, effacés à la fin.
public abstract class Essai : IDisposable
{
    protected readonly string Dossier = Path.Combine(Path.GetTempPath(), "wellefen-test-" + Guid.NewGuid().ToString("N"));
    protected string Installe => Path.Combine(Dossier, "installe");
    protected string Publie => Path.Combine(Dossier, "publie");
    private ServeurMaj? _serveur;
    protected string Url = "";

    protected Essai()
    {
        Directory.CreateDirectory(Publie);
        Environment.SetEnvironmentVariable("WELLEFEN_LANCEUR_DOSSIER", Installe);
    }

    protected static string Binaire(string nom) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nom);

    protected void Publier(string chemin, string contenu)
    {
        var f = Path.Combine(Publie, chemin);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, contenu);
    }

    protected void Servir(string? lanceur = null)
    {
        // Port 0 lets the system pick a free port, which is released at once so that ServeurMaj
        // can bind it.
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        _serveur = new ServeurMaj(Publie, port, lanceur);
        Url = $"http://127.0.0.1:{port}";
    }

    protected void Arreter() => _serveur?.Dispose();

    /// <summary>Lance un exe (sous Mono) avec l'environnement du lanceur et attend sa ligne qui contient <paramref name="attendu"/>.</summary>
    protected string Lancer(string exe, string attendu)
    {
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true };
        // Empty when Servir was not called.
        start.EnvironmentVariables["WELLEFEN_MAJ_URL"] = Url;
        // The stubs/cmd folder, four levels above the test binaries, goes first in PATH, so
        // commands found there are picked over system ones.
        var cmd = Path.GetFullPath(Binaire("../../../../stubs/cmd"));
        start.EnvironmentVariables["PATH"] = cmd + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(start)!;
        // Reading runs on a task so that the 90-second limit below can be enforced; it returns the
        // first matching line, or null once the output ends.
        var lecture = Task.Run(() =>
        {
            string? ligne;
            while ((ligne = p.StandardOutput.ReadLine()) != null)
                if (ligne.Contains(attendu)) return ligne;
            return null;
        });
        Assert.True(lecture.Wait(TimeSpan.FromSeconds(90)), "rien vu de " + attendu);
        return lecture.Result ?? "";
    }

    public void Dispose()
    {
        Arreter();
        // Game windows close only after a minute, so any that are still running are killed.
        foreach (var p in Process.GetProcessesByName("WelleFen")) { try { p.Kill(); } catch { } }
        Environment.SetEnvironmentVariable("WELLEFEN_LANCEUR_DOSSIER", null);
        try { Directory.Delete(Dossier, true); } catch { }
    }
}
