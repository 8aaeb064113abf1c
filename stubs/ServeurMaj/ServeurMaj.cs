// Stand-in du serveur de mises à jour (le vrai n'est pas disponible ici) : publie un dossier tel
// qu'il est sur le disque et le sert en HTTP sur 127.0.0.1.
//   GET /manifest.json        { Version, Fichiers: [{ Chemin, Empreinte, Taille }] }, recalculé à chaque demande
//   GET /objets/<Empreinte>   le contenu du fichier (Range "bytes=N-" : reprise, réponse 206)
// Usage : ServeurMaj <dossier> <port> [lanceur.exe publié comme __lanceur__]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelleFen.Stubs;

public sealed class ServeurMaj : IDisposable
{
    private readonly string _dossier;
    private readonly string? _lanceur;
    private readonly HttpListener _ecoute = new();
    private Dictionary<string, string> _objets = new();     // empreinte -> fichier

    public ServeurMaj(string dossier, int port, string? lanceur = null)
    {
        _dossier = Path.GetFullPath(dossier);
        _lanceur = lanceur;
        _ecoute.Prefixes.Add($"http://127.0.0.1:{port}/");
        _ecoute.Start();
        Task.Run(Boucle);
    }

    public static void Main(string[] args)
    {
        using var serveur = new ServeurMaj(args[0], int.Parse(args[1]), args.Length > 2 ? args[2] : null);
        Console.WriteLine($"Publie {args[0]} sur http://127.0.0.1:{args[1]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task Boucle()
    {
        while (_ecoute.IsListening)
        {
            HttpListenerContext c;
            try { c = await _ecoute.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Repondre(c));
        }
    }

    private void Repondre(HttpListenerContext c)
    {
        var reponse = c.Response;
        try
        {
            var chemin = c.Request.Url!.AbsolutePath;
            if (chemin == "/manifest.json")
            {
                var octets = Encoding.UTF8.GetBytes(Publier());
                reponse.ContentType = "application/json";
                reponse.ContentLength64 = octets.Length;
                reponse.OutputStream.Write(octets, 0, octets.Length);
            }
            else if (chemin.StartsWith("/objets/") && _objets.TryGetValue(chemin.Substring(8), out var fichier))
            {
                using var flux = File.OpenRead(fichier);
                long debut = 0;
                var plage = c.Request.Headers["Range"];
                if (plage != null && plage.StartsWith("bytes=") && plage.EndsWith("-") &&
                    long.TryParse(plage.Substring(6, plage.Length - 7), out debut) && debut < flux.Length)
                {
                    reponse.StatusCode = 206;
                    reponse.Headers["Content-Range"] = $"bytes {debut}-{flux.Length - 1}/{flux.Length}";
                    flux.Position = debut;
                }
                reponse.ContentLength64 = flux.Length - flux.Position;
                flux.CopyTo(reponse.OutputStream);
            }
            else reponse.StatusCode = 404;
        }
        catch (Exception) { reponse.StatusCode = 500; }
        try { reponse.Close(); } catch (Exception) { }
    }

    /// <summary>Manifeste du dossier tel qu'il est maintenant ; la version suit le contenu.</summary>
    private string Publier()
    {
        var objets = new Dictionary<string, string>();
        var fichiers = new List<object>();
        void Ajouter(string chemin, string fichier)
        {
            using var flux = File.OpenRead(fichier);
            var empreinte = BitConverter.ToString(SHA256.Create().ComputeHash(flux)).Replace("-", "").ToLowerInvariant();
            objets[empreinte] = fichier;
            fichiers.Add(new { Chemin = chemin, Empreinte = empreinte, Taille = flux.Length });
        }
        foreach (var f in Directory.GetFiles(_dossier, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            Ajouter(f.Substring(_dossier.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), f);
        if (_lanceur != null) Ajouter("__lanceur__", _lanceur);
        _objets = objets;
        var version = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(string.Join(" ", objets.Keys))), 0, 4).Replace("-", "").ToLowerInvariant();
        return JsonSerializer.Serialize(new { Version = version, Fichiers = fichiers });
    }

    public void Dispose() => _ecoute.Close();
}
