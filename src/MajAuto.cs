using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Win32;

namespace WelleFen.Lanceur;

/// <summary>
/// Mise a jour discrete en arriere-plan. Aucun ecran : la copie tourne a deux flux, et
/// l installation attend que le jeu soit ferme. Pendant une partie on ne touche a rien.
/// </summary>
internal static class MajAuto
{
    private const string CleRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string NomRun = "WELLEFEN Unreal - mises a jour";

    // Une seule instance a la main sur l installation.
    public const string NomVerrou = "MELTAVIK_MAJ_VERROU";
    private const string NomFond = "MELTAVIK_MAJ_FOND";

    private static string FichierReglage => Path.Combine(Installation.Dossier, "maj_auto.txt");

    public static bool Actif
    {
        get
        {
            // A missing file, an unreadable file or any content other than "0" counts as enabled.
            try { return !File.Exists(FichierReglage) || File.ReadAllText(FichierReglage).Trim() != "0"; }
            catch { return true; }
        }
        set
        {
            try
            {
                Directory.CreateDirectory(Installation.Dossier);
                File.WriteAllText(FichierReglage, value ? "1" : "0");
            }
            catch { }
            DemarrerAvecWindows(value);
        }
    }

    public static void DemarrerAvecWindows(bool oui)
    {
        if (Installation.Essai) return;   // l essai ne s installe pas.
        try
        {
            using var cle = Registry.CurrentUser.OpenSubKey(CleRun, true);
            if (cle == null) return;
            var exe = Installation.Executable;
            // With true and a missing executable, the existing Run entry is left as it is.
            if (oui && File.Exists(exe))
                cle.SetValue(NomRun, "\"" + exe + "\" --fond");
            else if (!oui)
                cle.DeleteValue(NomRun, false);
        }
        catch { }
    }

    /// <summary>Copie en cours ou prete a installer.</summary>
    public static string Attente(string jeu) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(jeu).TrimEnd(Path.DirectorySeparatorChar))!, "maj_en_attente");

    /// <summary>A appeler au demarrage du jeu : lance l agent de fond s il ne tourne pas deja.</summary>
    public static void LancerFondSiBesoin()
    {
        if (!Actif || Installation.Essai) return;
        try
        {
            // The mutex is only probed and released at once; the started agent takes it itself in
            // Fond.
            using var m = new Mutex(false, NomFond, out var possede);
            if (!possede) return;   // une instance est deja la.
        }
        catch { return; }
        var exe = Environment.ProcessPath;
        if (exe == null) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--fond") { UseShellExecute = false }); }
        catch { }
        DemarrerAvecWindows(true);
    }

    /// <summary>
    /// Installe une copie prete. Ne remplace jamais une copie qui n a plus le bon numero : celle-ci est effacee.
    /// Retourne true si une mise a jour a ete installee.
    /// </summary>
    public static bool InstallerEnAttente(string jeu, Program.Manifeste distant)
    {
        var att = Attente(jeu);
        var pret = Path.Combine(att, "pret.json");
        if (!File.Exists(pret)) return false;
        try
        {
            var fait = JsonSerializer.Deserialize<Program.Manifeste>(File.ReadAllText(pret));
            // A ready copy whose version differs from the remote manifest is discarded instead of
            // installed.
            if (fait == null || fait.Version != distant.Version)
            {
                Directory.Delete(att, true);   // une version plus ancienne arrivee entre-temps.
                return false;
            }
            foreach (var src in Directory.EnumerateFiles(att, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(att, src);
                // pret.json and unfinished temporary files stay behind; only completed files are
                // moved into the game.
                if (rel.Equals("pret.json", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".telechargement", StringComparison.OrdinalIgnoreCase)) continue;
                var dst = Path.Combine(jeu, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Move(src, dst, true);
            }
            Program.Nettoyer(jeu, distant);
            // The local manifest is written only after every file has moved. If a move fails, the
            // old manifest remains and the next pass compares again.
            File.WriteAllText(Path.Combine(jeu, "manifest.json"), JsonSerializer.Serialize(distant));
            Directory.Delete(att, true);
            return true;
        }
        catch
        {
            return false;   // des fichiers verrouilles : on reessaiera au prochain passage.
        }
    }

    // ---------- l'agent de fond ----------
    public static int Fond()
    {
        // Held for the agent's whole life so a second agent sees it and exits.
        using var verrou = new Mutex(initiallyOwned: true, NomFond, out var nouveau);
        if (!nouveau) return 0;   // il y en a deja un : on en prend pas deux.
        // When disabled, the startup entry is removed so the agent stops coming back with Windows.
        if (!Actif) { DemarrerAvecWindows(false); return 0; }

        ApplicationConfiguration.Initialize();
        using var icone = new NotifyIcon { Text = "WELLEFEN - " + Langue.T("mises a jour automatiques"), Visible = true };
        try { icone.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { }
        var menu = new ContextMenuStrip();
        menu.Items.Add(Langue.T("Lancer WELLEFEN"), null, (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Installation.Executable) { UseShellExecute = false }); } catch { } });
        var caseMaj = new ToolStripMenuItem(Langue.T("Mises a jour automatiques")) { Checked = true, CheckOnClick = true };
        // Unchecking stores "0", removes the startup entry and stops the agent.
        caseMaj.CheckedChanged += (_, _) => { Actif = caseMaj.Checked; if (!caseMaj.Checked) Application.Exit(); };
        menu.Items.Add(caseMaj);
        menu.Items.Add(Langue.T("Quitter"), null, (_, _) => Application.Exit());
        icone.ContextMenuStrip = menu;

        using var arret = new CancellationTokenSource();
        _ = Task.Run(() => Boucle(icone, arret.Token));
        Application.Run();   // tourne jusqu'a Quitter.
        arret.Cancel();
        icone.Visible = false;
        return 0;
    }

    private static async Task Boucle(NotifyIcon icone, CancellationToken arret)
    {
        // The first pass waits 2 minutes after start; cancellation during that wait ends the loop
        // without any pass.
        try { await Task.Delay(TimeSpan.FromMinutes(2), arret); } catch (TaskCanceledException) { return; }
        while (!arret.IsCancellationRequested)
        {
            try { await UnPassage(icone, arret); }
            catch { }   // reseau coupe : on reessaiera plus tard.
            try { await Task.Delay(TimeSpan.FromMinutes(30), arret); }
            catch (TaskCanceledException) { break; }
        }
    }

    private static async Task UnPassage(NotifyIcon icone, CancellationToken arret)
    {
        var jeu = Emplacement.Jeu(Emplacement.Racine);
        if (!File.Exists(Program.ExeJeu(jeu))) return;   // pas de jeu installe : rien a maintenir.

        var distant = await Program.TelechargerManifeste();
        var local = Program.LireManifesteLocal(jeu);
        var aCompleter = Program.ACompleter(jeu, distant, local, null);
        if (aCompleter.Count == 0) return;

        var attente = Attente(jeu);
        var pret = Path.Combine(attente, "pret.json");
        bool dejaComplete = false;
        try { dejaComplete = File.Exists(pret) && JsonSerializer.Deserialize<Program.Manifeste>(File.ReadAllText(pret))?.Version == distant.Version; }
        catch { }

        if (!dejaComplete)
        {
            // Only a folder holding a completed copy for another version is wiped. A folder
            // without pret.json is a partial copy of work in progress and is kept so finished
            // files can be reused.
            if (Directory.Exists(attente) && File.Exists(pret)) Directory.Delete(attente, true);
            Directory.CreateDirectory(attente);
            var file = new ConcurrentQueue<Program.Fichier>(aCompleter);
            Task Travailleur() => Task.Run(async () =>
            {
                // Each worker lowers its thread priority so the download yields to the game.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;   // la main reste au flux du jeu.
                while (!arret.IsCancellationRequested && file.TryDequeue(out var f))
                {
                    var dst = Path.Combine(attente, f.Chemin.Replace('/', Path.DirectorySeparatorChar));
                    // A file already present with the right size and fingerprint is skipped, so a
                    // pass interrupted earlier resumes without downloading it again.
                    if (File.Exists(dst) && new FileInfo(dst).Length == f.Taille && Program.EmpreinteFichier(dst) == f.Empreinte) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    var tmp = dst + ".telechargement";
                    // A fingerprint mismatch aborts the pass. No pret.json is written, so the next
                    // pass retries with what is already on disk.
                    if (!await TelechargerDoucement(f, tmp, arret)) throw new InvalidOperationException("empreinte");
                    File.Move(tmp, dst, true);
                }
            }, arret);
            // Both workers drain one shared queue, so each file is taken by only one of them.
            await Task.WhenAll(Travailleur(), Travailleur());   // deux flux.
            // On cancellation pret.json is not written, so a half-filled folder is never treated
            // as ready.
            if (arret.IsCancellationRequested) return;
            await File.WriteAllTextAsync(pret, JsonSerializer.Serialize(distant), arret);
            icone.ShowBalloonTip(5000, "WELLEFEN", Langue.T("Mise a jour {0} prete : elle s installe des que le jeu est ferme.", distant.Version), ToolTipIcon.Info);
        }

        // pendant la partie on n'installe jamais. on attend.
        while (!arret.IsCancellationRequested && Program.JeuOuvert(jeu))
            await Task.Delay(TimeSpan.FromSeconds(30), arret);
        if (arret.IsCancellationRequested) return;

        using var m = new Mutex(false, NomVerrou);
        // If the lock is not obtained within 5 minutes, installation waits for the next pass.
        if (!m.WaitOne(TimeSpan.FromMinutes(5))) return;
        try
        {
            // The game is checked once more after taking the lock, since it may have started while
            // the lock was awaited.
            if (!Program.JeuOuvert(jeu) && InstallerEnAttente(jeu, distant))
                icone.ShowBalloonTip(4000, "WELLEFEN", Langue.T("Mise a jour {0} installee.", distant.Version), ToolTipIcon.Info);
        }
        finally { m.ReleaseMutex(); }
    }

    /// 3 Mo par seconde au plus, 512 Ko par seconde quand une partie est en cours.
    private static async Task<bool> TelechargerDoucement(Program.Fichier f, string temporaire, CancellationToken arret)
    {
        var chrono = System.Diagnostics.Stopwatch.StartNew();
        long lus = 0;
        bool enPartie = Program.JeuOuvert(Emplacement.Jeu(Emplacement.Racine));
        return await Program.TelechargerVers(Program.UrlObjet(f), temporaire, f, _ => { }, async n =>
        {
            lus += n;
            // Every 5 s the game state is checked again and the counters restart, so a change in
            // game state takes effect within that window and the rate is measured per window, not
            // over the whole file.
            if (chrono.ElapsedMilliseconds > 5000) // on revérifie le jeu tous les 5 s.
            {
                enPartie = Program.JeuOuvert(Emplacement.Jeu(Emplacement.Racine));
                chrono.Restart();
                lus = 0;
            }
            var limite = enPartie ? 512 * 1024 : 3 * 1024 * 1024;
            // Bytes read divided by the allowed rate gives the time they should have taken; the
            // gap to real elapsed time is slept. At 512 KB/s, 1 MB read after 500 ms gives 2000 -
            // 500 = 1500 ms of delay. Gaps of 5 ms or less are not slept.
            var attendre = (lus * 1000.0 / limite) - chrono.Elapsed.TotalMilliseconds;
            if (attendre > 5) await Task.Delay(TimeSpan.FromMilliseconds(attendre), arret);
        }, arret);
    }
}
