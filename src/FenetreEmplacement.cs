/*
 * Dialog that asks where to put the game. As the path is typed, a label shows the free space on
 * its drive. Valider resolves the path and checks that it can be written, offering an elevated run
 * of this executable when access is denied. It warns below 80 GiB free, and only then sets Choix
 * and closes with OK; otherwise Choix stays null.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace WelleFen.Lanceur;

// Choix (ou changement) du dossier où le jeu est installé.
internal sealed class FenetreEmplacement : Form
{
    /// <summary>
    /// 80 GiB, that is 85,899,345,920 bytes, the threshold for the low-space warning in Valider.
    /// </summary>
    private const long Conseille = 80L * 1024 * 1024 * 1024;
    private readonly TextBox _dossier = new() { Left = 16, Top = 56, Width = 360 };
    private readonly Label _libre = new() { Left = 16, Top = 86, Width = 460 };

    public string? Choix { get; private set; }

    public FenetreEmplacement(string actuelle, bool connu)
    {
        Text = Langue.T(connu ? "Changer l emplacement du jeu" : "Ou installer WELLEFEN ?");
        ClientSize = new Size(492, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        var parcourir = new Button { Left = 384, Top = 54, Width = 92, Text = Langue.T("Parcourir...") };
        var ok = new Button { Left = 336, Top = 112, Width = 140, Text = Langue.T(connu ? "Deplacer ici" : "Installer ici") };
        Controls.AddRange([
            new Label { Left = 16, Top = 12, Width = 460, Height = 36,
                        Text = Langue.T("Prevois environ 80 Go : le jeu (38 Go) et son cache de textures, qui se remplit en jouant.") },
            _dossier, parcourir, _libre, ok]);
        AcceptButton = ok;
        // Subscribed before the next line sets the starting path, so the label is filled for that
        // path too; it stays empty when the drive cannot be read.
        _dossier.TextChanged += (_, _) => _libre.Text = Libre(_dossier.Text) is { } l ? Taille(l) + " " + Langue.T("libres") : "";
        _dossier.Text = actuelle;
        parcourir.Click += (_, _) =>
        {
            using var choix = new FolderBrowserDialog { Description = Langue.T("Dossier d installation de WELLEFEN"), SelectedPath = _dossier.Text };
            if (choix.ShowDialog(this) == DialogResult.OK) _dossier.Text = choix.SelectedPath;
        };
        ok.Click += (_, _) => Valider();
    }

    private void Valider()
    {
        string dossier;
        try { dossier = Path.GetFullPath(_dossier.Text.Trim()); }
        catch (Exception) { return; }
        // Dossier protégé (Program Files…) : le lanceur, élevé, le prépare une fois pour toutes.
        if (Ecriture(dossier) is UnauthorizedAccessException &&
            MessageBox.Show(this, Langue.T("{0} est protege par Windows. Autoriser WELLEFEN a s y installer ? (Windows va demander une autorisation administrateur, une seule fois.)", dossier),
                            "WELLEFEN", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            try
            {
                // The current user's SID goes to the elevated process so that the rights go to
                // this account, not to the administrator running it.
                var compte = WindowsIdentity.GetCurrent().User?.Value;
                // With shell execute, the runas verb asks Windows for elevation; the folder is
                // quoted because paths such as Program Files contain spaces.
                using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--preparer-dossier \"{dossier}\" {compte}")
                    { UseShellExecute = true, Verb = "runas" });
                // The probe below must see the folder only after the elevated process has finished
                // with it.
                p?.WaitForExit();
            }
            catch (Exception) { }   // élévation refusée
        }
        // Probed again whatever happened above, so a refused elevation also ends here.
        if (Ecriture(dossier) != null)
        {
            MessageBox.Show(this, Langue.T("Impossible d ecrire dans {0}. Choisis un autre disque ou dossier.", dossier),
                            "WELLEFEN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Unknown free space skips the warning; under 80 GiB the player must press OK, or the
        // dialog stays open.
        if (Libre(dossier) is { } libre && libre < Conseille &&
            MessageBox.Show(this, Langue.T("Attention : {0} libres seulement sur ce disque (environ 80 Go conseilles).", Taille(libre)),
                            "WELLEFEN", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        Choix = dossier;
        DialogResult = DialogResult.OK;
    }

    /// <summary>Essaie d'écrire dans le dossier ; null si c'est possible, sinon l'erreur.</summary>
    private static Exception? Ecriture(string dossier)
    {
        // Returns the exception rather than throwing, so Valider can tell an access denial from
        // other failures.
        try
        {
            Directory.CreateDirectory(dossier);
            var essai = Path.Combine(dossier, ".wellefen-essai");
            File.WriteAllText(essai, "");
            File.Delete(essai);
            return null;
        }
        catch (Exception ex) { return ex; }
    }

    private static long? Libre(string dossier)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dossier))!).AvailableFreeSpace; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// From 1 GiB up the size is shown in Go with one decimal, so 1,610,612,736 bytes gives 1.5;
    /// below that it is shown in whole Mo, so 524,288,000 bytes gives 500.
    /// </summary>
    private static string Taille(long octets) => octets >= 1024L * 1024 * 1024
        ? Langue.T("{0:0.0} Go", octets / (1024.0 * 1024 * 1024)) : Langue.T("{0:0} Mo", octets / (1024.0 * 1024));
}
