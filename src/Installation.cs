using System.Diagnostics;

namespace WelleFen.Lanceur;

// Copie du lanceur vers son emplacement "officiel" (LocalAppData) et raccourci bureau.
// Variable de test :
//   WELLEFEN_LANCEUR_DOSSIER   installer dans ce dossier au lieu de LocalAppData (raccourci évité)
internal static class Installation
{
    public const string NomDossier = "WELLEFEN Unreal";
    public const string NomExe = "WELLEFEN_Unreal.exe";
    public const string NomRaccourci = "WELLEFEN (Unreal).lnk";

    public static string Dossier
    {
        get
        {
            // An empty variable counts as unset, the same as in Essai, so both always agree on
            // whether a test folder is in use.
            var essai = Environment.GetEnvironmentVariable("WELLEFEN_LANCEUR_DOSSIER");
            return string.IsNullOrEmpty(essai)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NomDossier)
                : essai;
        }
    }

    public static bool Essai
        => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WELLEFEN_LANCEUR_DOSSIER"));

    public static string Executable => Path.Combine(Dossier, NomExe);

    // Vrai si le lanceur a été relancé depuis son emplacement officiel (le processus
    // d'avant doit donc quitter). Faux si déjà là-bas ou si la copie a échoué : on
    // continue depuis l'endroit courant plutôt que de tout bloquer.
    public static bool DeplacerSiNecessaire()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return false;
        var dest = Executable;
        // Paths are compared ignoring case, since Windows paths are case-insensitive; otherwise
        // the copy would relaunch itself endlessly.
        if (string.Equals(Path.GetFullPath(exe), dest, StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            Directory.CreateDirectory(Dossier);
            var source = new FileInfo(exe);
            var existant = new FileInfo(dest);
            // The file is copied only when size or last write time differ, so a matching copy
            // already in place is reused rather than rewritten.
            if (!existant.Exists || existant.Length != source.Length ||
                existant.LastWriteTimeUtc != source.LastWriteTimeUtc)
                File.Copy(exe, dest, overwrite: true);
            // This starts the copied exe directly. Returning true tells the caller to exit,
            // leaving only the relaunched process.
            Process.Start(new ProcessStartInfo(dest) { UseShellExecute = false });
            return true;
        }
        catch (Exception)
        {
            // Any failure (copy, folder or start) means carrying on from the current location.
            return false;
        }
    }

    // Raccourci bureau pointant sur le lanceur. Ne recrée pas un raccourci
    // déjà présent. Silencieux en cas d'erreur : l'icône est un confort.
    public static void CreerRaccourciBureau()
    {
        // With a test folder, the desktop shortcut is skipped so the real one is not touched.
        if (Essai)
        {
            return;
        }
        try
        {
            var raccourci = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NomRaccourci);
            if (File.Exists(raccourci)) return;
            // The shortcut targets the running exe, so it should be created after the relaunch
            // from the official folder.
            var cible = Environment.ProcessPath;
            if (cible is null) return;

            // WScript.Shell par liaison tardive : son absence ne fait que sauter l'étape.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell is null) return;
            dynamic lien = shell.CreateShortcut(raccourci);
            lien.TargetPath = cible;
            lien.WorkingDirectory = Path.GetDirectoryName(cible);
            // ",0" picks the first icon embedded in the exe.
            lien.IconLocation = cible + ",0";
            lien.Description = "WELLEFEN";
            lien.Save();
        }
        catch (Exception)
        {
        }
    }
}
