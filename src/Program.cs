using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace WelleFen.Lanceur;

internal static class Program
{
    internal sealed record Fichier(string Chemin, string Empreinte, long Taille);
    internal sealed record Manifeste(string Version, Fichier[] Fichiers);

    internal static readonly string BaseUrl = (Environment.GetEnvironmentVariable("WELLEFEN_MAJ_URL") is { Length: > 0 } env
                                               ? env : "https://maj.jeu-distribution.example").TrimEnd('/');

    // Un client HTTP partagé (nombreuses connexions en parallèle), sans délai total fixe.
    internal static readonly HttpClient Http = CreerHttp();
    private static readonly string[] ProcessusJeu = ["WelleFen", "WelleFen-Win64-Shipping", "WelleFen-Win64-Test", "WelleFen-Win64-DebugGame"];
    private static volatile bool _majEntamee;
    // Téléchargements en parallèle.
    private const int EnParallele = 8;
    // Un téléchargement n'est abandonné que s'il ne progresse plus du tout pendant ce délai.
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(30);

    private static HttpClient CreerHttp()
    {
        var h = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None, // les fichiers sont déjà compressés
            MaxConnectionsPerServer = EnParallele,              // net48 n'en ouvre que deux par défaut
        };
        ServicePointManager.FindServicePoint(new Uri(BaseUrl)).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
        var c = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("WELLEFEN-Lanceur/1.0");
        return c;
    }

    private static bool MemeDossier(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    [STAThread]
    private static int Main(string[] args)
    {
        // Mise à jour automatique : mode fond.
        if (args.Length >= 1 && args[0] == "--fond") return MajAuto.Fond();
        // Préparation silencieuse d'un dossier de jeu déjà choisi.
        if (args.Length >= 3 && args[0] == "--preparer-dossier") return Emplacement.PreparerDossier(args[1], args[2]);

        var jeu = Path.Combine(AppContext.BaseDirectory, "jeu");
        var changerEmplacement = (Control.ModifierKeys & Keys.Shift) != 0;   // Maj au lancement = choisir le dossier
        using var fenetre = new FenetreLanceur();
        fenetre.Show();
        Application.DoEvents();

        var preparation = Task.Run(() =>
        {
            fenetre.Dire(Langue.T("Installation..."));
            if (Installation.DeplacerSiNecessaire()) return "";     // nouvelle installation lancée
            Installation.CreerRaccourciBureau();
            // Lancé depuis le dossier d'installation : choix (ou changement) de l'emplacement du jeu.
            if (MemeDossier(AppContext.BaseDirectory, Installation.Dossier))
            {
                var actuelle = Emplacement.Racine;
                if (!Emplacement.Connu || changerEmplacement)
                {
                    var choix = (string?)fenetre.Invoke(() =>
                    {
                        using var fen = new FenetreEmplacement(actuelle, Emplacement.Connu);
                        return fen.ShowDialog(fenetre) == DialogResult.OK ? fen.Choix : null;
                    });
                    // Without a known location the game cannot be placed, so cancelling the first
                    // choice quits.
                    if (choix == null && !Emplacement.Connu) return "";      // premier choix annulé : on quitte
                    if (choix != null && !MemeDossier(choix, actuelle))
                    {
                        try
                        {
                            if (Emplacement.Connu)      // déplacement d'un jeu déjà téléchargé
                            {
                                fenetre.Dire(Langue.T("Deplacement du jeu..."));
                                Emplacement.Deplacer(actuelle, choix, (p, _) => fenetre.Avancement(p, null));
                            }
                            Emplacement.Noter(choix);
                            actuelle = choix;
                        }
                        catch (Exception ex) { return Langue.T("Deplacement impossible : {0}", ex.Message); }
                    }
                    else if (choix != null) Emplacement.Noter(actuelle);
                }
                jeu = Emplacement.Jeu(actuelle);
            }
            return MettreAJour(jeu, fenetre);
        });
        // The UI thread keeps pumping messages so the window stays responsive and Invoke calls
        // from the worker can run; closing the window ends the process.
        while (!preparation.IsCompleted)
        {
            if (fenetre.IsDisposed || !fenetre.Visible) Environment.Exit(0);
            Application.DoEvents();
            Thread.Sleep(16);
        }
        var erreur = preparation.GetAwaiter().GetResult();
        // An empty string means stop quietly, null means success, and any other text is an error
        // to show.
        if (erreur == "") return 0;                                 // nouvelle installation lancée ou choix annulé
        if (erreur != null)
        {
            MessageBox.Show(erreur, "WELLEFEN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        var exe = ExeJeu(jeu);
        if (!File.Exists(exe))
        {
            MessageBox.Show(Langue.T("Le jeu est introuvable apres la mise a jour."), "WELLEFEN",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        // The launcher path is passed in the environment so the game can locate it.
        var start = new ProcessStartInfo(exe) { WorkingDirectory = jeu, UseShellExecute = false };
        var lanceurExe = Environment.ProcessPath;
        if (lanceurExe != null) start.Environment["WELLEFEN_LANCEUR"] = lanceurExe;
        Process.Start(start);
        MajAuto.LancerFondSiBesoin();
        return 0;
    }

    internal static string ExeJeu(string jeu) => Path.Combine(jeu, "WelleFen.exe");

    /// <summary>Chemin de <paramref name="f"/> dans <paramref name="jeu"/> ; refuse tout chemin qui en sortirait.</summary>
    private static string CheminDans(string jeu, Fichier f)
    {
        var racine = Path.GetFullPath(jeu);
        var dest = Path.GetFullPath(Path.Combine(racine, f.Chemin.Replace('/', Path.DirectorySeparatorChar)));
        var rel = Path.GetRelativePath(racine, dest);
        // A manifest path such as "../x" or an absolute path resolves outside the game folder and
        // is refused; "." is refused too, since it would point at the folder itself.
        if (rel == "." || rel == ".." || Path.IsPathRooted(rel) ||
            rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException(Langue.T("Chemin invalide dans le manifeste : {0}", f.Chemin));
        return dest;
    }

    /// <summary>Le jeu tourne-t-il déjà depuis ce dossier ?</summary>
    internal static bool JeuOuvert(string jeu)
    {
        // The trailing separator keeps "C:\Jeu2" from matching the prefix "C:\Jeu".
        var debut = Path.GetFullPath(jeu).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var processus in ProcessusJeu.SelectMany(Process.GetProcessesByName))
        {
            try
            {
                var chemin = processus.MainModule?.FileName;
                // A process whose path cannot be read is treated as running from this folder, so
                // the update does not overwrite its files.
                if (chemin == null || chemin.StartsWith(debut, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { return true; }      // accès refusé, mais le processus existe : on prend la prudence
            finally { processus.Dispose(); }
        }
        return false;
    }

    /// <summary>Synchronise <paramref name="jeu"/> avec le serveur. Renvoie un message d'erreur (null = succès).</summary>
    private static string? MettreAJour(string jeu, FenetreLanceur fenetre)
    {
        try
        {
            if (JeuOuvert(jeu))
                return Langue.T("WELLEFEN est deja ouvert.") + Environment.NewLine + Environment.NewLine +
                       Langue.T("Ferme le jeu (ou termine « WELLEFEN » dans le Gestionnaire des taches), puis relance : la mise a jour pourra s installer.");

            fenetre.Dire(Langue.T("Verification des mises a jour..."));
            var distant = TelechargerManifeste().GetAwaiter().GetResult();

            // Un seul lanceur à la fois : sinon deux processus se disputeraient les mêmes fichiers.
            using var verrou = new Mutex(false, MajAuto.NomVerrou);
            bool verrouille;
            // Waiting is bounded to two minutes; if the lock is not obtained nothing is touched and
            // the player is asked to relaunch.
            try { verrouille = verrou.WaitOne(TimeSpan.FromMinutes(2)); }
            catch (AbandonedMutexException) { verrouille = true; }
            if (!verrouille) return Langue.T("Une mise a jour est deja en cours. Relance WELLEFEN dans quelques minutes.");
            try
            {
                // Runs under the lock so it cannot race with a background update working on the
                // same files.
                if (MajAuto.InstallerEnAttente(jeu, distant))
                    fenetre.Dire(Langue.T("Mise a jour preparee en arriere-plan installee."));

                var local = LireManifesteLocal(jeu);
                // May end this process through Environment.Exit when a newer launcher is
                // downloaded; the relay script then restarts it.
                SeMettreAJour(distant, fenetre);
                // Entries starting with "__" (such as the launcher itself) are not game files; a
                // manifest holding only those means the game is not published yet.
                if (!distant.Fichiers.Any(f => !f.Chemin.StartsWith("__", StringComparison.Ordinal)))
                    // Manifeste pas encore publié.
                    return Langue.T("WELLEFEN n est pas encore disponible. Reviens bientot !");

                var aTelecharger = ACompleter(jeu, distant, local,
                    () => fenetre.Dire(Langue.T("Verification des fichiers deja telecharges...")));
                if (aTelecharger.Count == 0)
                {
                    fenetre.Dire(Langue.T("Version {0} a jour.", distant.Version));
                    return null;
                }

                var total = aTelecharger.Sum(f => f.Taille);
                var taille = total >= 1024L * 1024 * 1024 ? Langue.T("{0:0.0} Go", total / (1024.0 * 1024 * 1024))
                                                          : Langue.T("{0:0} Mo", total / (1024.0 * 1024));
                fenetre.Dire(Langue.T("Mise a jour {0} : {1} fichier(s), {2}", distant.Version, aTelecharger.Count, taille));

                Telecharger(jeu, aTelecharger, fenetre).GetAwaiter().GetResult();
                Nettoyer(jeu, distant);
                // Written only after every file is downloaded and cleanup is done, so its hashes
                // can later be trusted without rereading the files.
                File.WriteAllText(Path.Combine(jeu, "manifest.json"), JsonSerializer.Serialize(distant));
                fenetre.Dire(Langue.T("Mise a jour terminee."));
            }
            finally
            {
                verrou.ReleaseMutex();
            }
            return null;
        }
        catch (Exception ex)
        {
            // Si des fichiers ont déjà été remplacés, ne pas laisser jouer sur une installation mixte.
            if (_majEntamee) return Langue.T("La mise a jour s est interrompue avant la fin ({0}).", ex.Message) + Environment.NewLine + Environment.NewLine +
                                    Langue.T("Le jeu n est pas lance pour ne pas jouer sur une installation incomplete. Relance WELLEFEN : la mise a jour reprendra la ou elle s est arretee.");

            // Pas de connexion : on tolère de lancer la version déjà installée, si elle existe.
            if (File.Exists(ExeJeu(jeu)) && LireManifesteLocal(jeu) != null)
            {
                var horsLigne = ex is HttpRequestException or TaskCanceledException ||
                                ex.InnerException is HttpRequestException or TaskCanceledException;
                fenetre.Dire(horsLigne ? Langue.T("Hors ligne : lancement de la version installee.") : Langue.T("Mise a jour impossible ({0}) : lancement de la version installee.", ex.Message));
                // The message stays on screen long enough to be read before the game starts; an
                // unexpected error stays longer than a plain offline notice.
                Thread.Sleep(horsLigne ? 1200 : 4000);
                return null;
            }
            return Langue.T("Impossible de telecharger le jeu.\n\n{0}\n\nVerifie ta connexion et relance.", ex.Message);
        }
    }

    /// <summary>
    /// Met à jour le lanceur lui-même : compare son empreinte à celle publiée dans le
    /// manifeste, télécharge la nouvelle version, puis la remplace après sa fermeture
    /// (un script de relais attend que le processus ait libéré le fichier).
    /// </summary>
    private static void SeMettreAJour(Manifeste distant, FenetreLanceur fenetre)
    {
        var chemin = Environment.ProcessPath;
        if (chemin == null) return;
        var f = distant.Fichiers.FirstOrDefault(x => x.Chemin.Equals("__lanceur__", StringComparison.OrdinalIgnoreCase));
        if (f == null) return;

        try
        {
            using var fs = File.OpenRead(chemin);
            var actuelle = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            if (actuelle == f.Empreinte) return;        // déjà à jour
        }
        catch (Exception) { return; }

        fenetre.Dire(Langue.T("Mise a jour du lanceur..."));
        var nouveau = chemin + ".nouveau";
        // Same download as the game files: abandoned after Silence without progress. A downloaded
        // launcher whose hash does not match is dropped, and the current one keeps running.
        if (!TelechargerVers(UrlObjet(f), nouveau, f, _ => { }).GetAwaiter().GetResult()) return;

        // Script différé : Windows ne peut pas écraser un exécutable en cours d'exécution.
        var script = Path.Combine(Path.GetTempPath(), "wellefen-unreal-maj.cmd");
        File.WriteAllText(script, string.Join(Environment.NewLine,
        [
            "@echo off",
            "ping 127.0.0.1 -n 3 >nul",
            $"move /y \"{nouveau}\" \"{chemin}\" >nul",
            "start \"\" \"" + chemin + "\"",
            "del \"%~f0\"",
        ]));
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
        Environment.Exit(0);
    }

    internal static async Task<Manifeste> TelechargerManifeste()
    {
        using var muet = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The time query parameter changes every second so caches do not return an old manifest;
        // the whole request is limited to 30 seconds.
        var json = await Http.GetStringAsync($"{BaseUrl}/manifest.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", muet.Token);
        return JsonSerializer.Deserialize<Manifeste>(json) ?? throw new InvalidOperationException("Manifeste illisible.");
    }

    internal static Manifeste? LireManifesteLocal(string jeu)
    {
        try
        {
            var p = Path.Combine(jeu, "manifest.json");
            return File.Exists(p) ? JsonSerializer.Deserialize<Manifeste>(File.ReadAllText(p)) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Fichiers qui manquent ou sont altérés.
    /// Les empreintes déjà connues de l'installation sont reprises telles quelles :
    /// elles proviennent d'une vérification précédente, il est inutile de tout relire.
    /// </summary>
    internal static List<Fichier> ACompleter(string jeu, Manifeste distant, Manifeste? local,
                                             Action? verification = null)
    {
        // ToDictionary throws on a duplicate path in the local manifest; that exception reaches
        // the caller.
        var connues = local?.Fichiers.ToDictionary(f => f.Chemin, f => f.Empreinte)
                      ?? new Dictionary<string, string>();
        var aTelecharger = new List<Fichier>();
        // Les fichiers déjà installés mais non encore prouvés sont vérifiés en parallèle.
        var aVerifier = new List<(Fichier F, string Dest)>();
        foreach (var f in distant.Fichiers)
        {
            if (f.Chemin.StartsWith("__", StringComparison.Ordinal)) continue;
            var dest = CheminDans(jeu, f);
            if (!File.Exists(dest)) { aTelecharger.Add(f); continue; }                      // manquant
            // A file on disk with no recorded hash must be read and hashed; one with a recorded
            // hash is judged by that hash alone.
            if (!connues.TryGetValue(f.Chemin, out var empreinte)) aVerifier.Add((f, dest));
            else if (empreinte != f.Empreinte) aTelecharger.Add(f);                          // version différente
        }
        if (aVerifier.Count > 0)
        {
            verification?.Invoke();
            var mauvais = new ConcurrentBag<Fichier>();
            Parallel.ForEach(aVerifier, new ParallelOptions
                { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 2, EnParallele) },
                e =>
                {
                    try
                    {
                        // The size is compared first so that a file of the wrong length is never
                        // fully hashed.
                        if (new FileInfo(e.Dest).Length != e.F.Taille || EmpreinteFichier(e.Dest) != e.F.Empreinte)
                            mauvais.Add(e.F);
                    }
                    catch (Exception) { mauvais.Add(e.F); }
                });
            aTelecharger.AddRange(mauvais);
        }
        return aTelecharger;
    }

    internal static string EmpreinteFichier(string chemin)
    {
        using var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    internal static string UrlObjet(Fichier f) => $"{BaseUrl}/objets/{f.Empreinte}";

    /// <summary>
    /// Télécharge <paramref name="f"/> depuis <paramref name="url"/> vers <paramref name="temporaire"/>.
    /// Reprend au même endroit si le fichier existe déjà, et vérifie l'empreinte avant de rendre la main.
    /// </summary>
    internal static async Task<bool> TelechargerVers(string url, string temporaire, Fichier f,
        Action<long> lus, Func<int, Task>? frein = null, CancellationToken arret = default)
    {
        long compte = 0;                                     // octets ajoutés depuis le début
        try
        {
        using var hache = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long deja = 0;
        if (File.Exists(temporaire))
        {
            deja = new FileInfo(temporaire).Length;
            // A temporary file longer than the expected size cannot be a prefix of the right
            // content, so the download restarts from zero.
            if (deja > f.Taille) { File.Delete(temporaire); deja = 0; }
            else if (deja > 0)                               // hachage du fichier déjà reçu
            {
                using var ancien = new FileStream(temporaire, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
                byte[] tampon = new byte[1024 * 1024];
                int n;
                while ((n = await ancien.ReadAsync(tampon, arret)) > 0) hache.AppendData(tampon, 0, n);
                compte += deja;
                lus(deja);
            }
        }

        if (deja < f.Taille)
        {
            using var muet = CancellationTokenSource.CreateLinkedTokenSource(arret);
            muet.CancelAfter(Silence);                       // remis à zéro à chaque morceau reçu
            using var requete = new HttpRequestMessage(HttpMethod.Get, url);
            if (deja > 0) requete.Headers.Range = new RangeHeaderValue(deja, null);
            using var reponse = await Http.SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, muet.Token);
            reponse.EnsureSuccessStatusCode();

            // 206 = le serveur reprend ; 200 = il renvoie tout.
            bool ajout = deja > 0 && reponse.StatusCode == HttpStatusCode.PartialContent;
            // The server ignored the Range header and sent the whole file from the start, so the
            // bytes hashed and counted so far must be dropped or they would be counted twice.
            if (deja > 0 && !ajout)
            {
                hache.GetHashAndReset();
                lus(-compte);                                // ce sous-total compte sera reçu à nouveau
                compte = 0;
            }

            using var flux = await reponse.Content.ReadAsStreamAsync(muet.Token);
            using var ecriture = new FileStream(temporaire, ajout ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 64 * 1024, true);
            var tampon = new byte[64 * 1024];
            while (true)
            {
                // CancelAfter is called again before each read, so the timeout measures silence
                // between chunks rather than total duration; a slow but steady transfer is never
                // abandoned.
                muet.CancelAfter(Silence);
                int n = await flux.ReadAsync(tampon, muet.Token);
                if (n == 0) break;
                hache.AppendData(tampon, 0, n);
                await ecriture.WriteAsync(tampon.AsMemory(0, n), muet.Token);
                compte += n;
                lus(n);
                if (frein != null) await frein(n);
            }
        }

        // Completed-transfer check: the hash covers the bytes already in the temporary file plus
        // the bytes just received, so a resumed download is checked exactly like a full one.
        if (Convert.ToHexString(hache.GetHashAndReset()).ToLowerInvariant() == f.Empreinte)
            return true;
        }
        catch (Exception)
        {
            // Progress counted by this call is taken back so the shared byte counter only reflects
            // files that were actually kept; the caller retries and counts them again.
            lus(-compte);                // rien n'a été remplacé, ne pas compter ce téléchargement
            throw;
        }
        // The whole file was received but its hash does not match; the temporary file is deleted
        // so the next attempt does not resume from corrupt bytes.
        lus(-compte);
        try { File.Delete(temporaire); } catch (Exception) { }
        return false;                    // reçu entièrement, mais corrompu : on recommencera plus tard
    }

    /// <summary>
    /// Télécharge les fichiers en parallèle, les plus volumineux d'abord. L'avancement combine
    /// les octets reçus et les fichiers terminés ; la vitesse est lissée pour que le chiffre reste lisible.
    /// </summary>
    private static async Task Telecharger(string jeu, List<Fichier> fichiers, FenetreLanceur fenetre)
    {
        var total = fichiers.Sum(f => f.Taille);             // octets de la mise à jour (estimation stable)
        var nombre = fichiers.Count;
        long octets = 0, faits = 0;                           // octets et fichiers terminés
        // Largest files first, so a big file does not begin last and leave a single worker running
        // alone at the end.
        var file = new ConcurrentQueue<Fichier>(fichiers.OrderByDescending(f => f.Taille));
        var rates = new ConcurrentQueue<(Fichier F, Exception? Erreur)>();
        using var fini = new CancellationTokenSource();

        var affichage = Task.Run(async () =>
        {
            var chrono = Stopwatch.StartNew();
            long avant = 0;
            double debit = 0, dernier = 0;                   // Mo/s lissé, temps du dernier tour
            while (!fini.IsCancellationRequested)
            {
                try { await Task.Delay(500, fini.Token); } catch (TaskCanceledException) { break; }
                var lu = Interlocked.Read(ref octets);
                var maintenant = chrono.Elapsed.TotalSeconds;
                // The denominator is at least one millisecond so a very short interval cannot
                // divide by zero.
                double v = (lu - avant) / Math.Max(0.001, maintenant - dernier);
                // Exponential smoothing: with 10 MB/s shown and a 20 MB/s sample, the display
                // becomes 12 MB/s.
                debit = debit == 0 ? v : debit * 0.8 + v * 0.2;
                avant = lu; dernier = maintenant;
                // Half bytes, half completed files: 50% of the bytes and 25% of the files show
                // 37.5%.
                float p = 0.5f * (total == 0 ? 1 : (float)lu / total) + 0.5f * (nombre == 0 ? 1 : (float)Interlocked.Read(ref faits) / nombre);
                fenetre.Avancement(p, Langue.T("{0:0.0} Mo/s", Math.Max(0, debit) / (1024.0 * 1024)));
            }
        });

        async Task Travailleur()
        {
            while (file.TryDequeue(out var f))
            {
                string destination;
                try { destination = CheminDans(jeu, f); }
                catch (Exception ex) { rates.Enqueue((f, ex)); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                var temporaire = destination + ".telechargement";
                Exception? derniere = null;
                bool bon = false;
                for (int essai = 0; essai < 3 && !bon; essai++)
                {
                    try
                    {
                        bool ok = await TelechargerVers(UrlObjet(f), temporaire, f,
                            n => Interlocked.Add(ref octets, n));
                        if (ok)
                        {
                            // Set before the first move into the game folder; from here on a
                            // failure must not fall back to launching the installed version, since
                            // it may mix old and new files.
                            _majEntamee = true;              // première écriture dans le jeu
                            File.Move(temporaire, destination, true);
                            bon = true;
                        }
                        else derniere = new InvalidOperationException(Langue.T("Fichier corrompu au telechargement : {0}", f.Chemin));
                    }
                    catch (Exception ex) { derniere = ex; await Task.Delay(1000); }
                }
                if (!bon) rates.Enqueue((f, derniere));
                else
                {
                    Interlocked.Increment(ref faits);
                }
            }
        }

        try
        {
            // At least one worker, at most eight, and never more workers than files.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(EnParallele, Math.Max(1, fichiers.Count)))
                .Select(_ => Task.Run(Travailleur)));

            // Les échecs passagers (coupure, serveur occupé) reprennent tout seuls.
            for (int tour = 1; tour <= 3 && !rates.IsEmpty; tour++)
            {
                await Task.Delay(TimeSpan.FromSeconds(3));
                while (rates.TryDequeue(out var en)) file.Enqueue(en.F);
                // Only failed files are requeued; with an empty queue Math.Min gives zero workers
                // and WhenAll completes immediately.
                await Task.WhenAll(Enumerable.Range(0, Math.Min(4, file.Count)).Select(_ => Task.Run(Travailleur)));
            }
            if (rates.TryPeek(out var rate))
            {
                var reseau = rate.Erreur is HttpRequestException or TaskCanceledException;
                // Network errors are rethrown unchanged so the caller can recognise them as being
                // offline.
                throw reseau ? rate.Erreur!
                             : new InvalidOperationException((rate.Erreur?.Message ?? rate.F.Chemin) + $" ({rates.Count} fichier(s))");
            }
        }
        finally
        {
            // Stops the display loop even when an exception is thrown, and waits for it so no
            // progress update arrives afterwards.
            fini.Cancel();
            await affichage;
        }
        fenetre.Avancement(1, null);
    }

    /// <summary>Supprime les fichiers du jeu absents du manifeste (sauvegardes exclues).</summary>
    internal static void Nettoyer(string jeu, Manifeste distant)
    {
        if (!Directory.Exists(jeu)) return;
        var voulus = distant.Fichiers.Where(f => !f.Chemin.StartsWith("__", StringComparison.Ordinal))
                            .Select(f => Path.GetFullPath(Path.Combine(jeu, f.Chemin.Replace('/', Path.DirectorySeparatorChar))))
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var chemin in Directory.EnumerateFiles(jeu, "*", SearchOption.AllDirectories))
        {
            var complet = Path.GetFullPath(chemin);
            // The relative path is wrapped in separators so that a folder named "Saved" at any
            // depth matches, including one at the top.
            var rel = Path.DirectorySeparatorChar + Path.GetRelativePath(jeu, complet) + Path.DirectorySeparatorChar;
            if (rel.Contains($"{Path.DirectorySeparatorChar}Saved{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)) continue;
            // Every path ending in manifest.json is kept, in any folder.
            if (complet.EndsWith("manifest.json", StringComparison.OrdinalIgnoreCase)) continue;
            if (voulus.Contains(complet)) continue;
            try { File.Delete(complet); } catch (Exception) { }
        }
    }
}
