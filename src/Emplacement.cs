using System.Security.AccessControl;
using System.Security.Principal;

namespace WelleFen.Lanceur;

// Emplacement du jeu choisi par le joueur, noté dans le dossier d'installation (emplacement.txt).
internal static class Emplacement
{
    private static string Fichier => Path.Combine(Installation.Dossier, "emplacement.txt");

    /// <summary>Dossier choisi ; le dossier d'installation tant qu'aucun ne l'a été.</summary>
    public static string Racine
    {
        get
        {
            try { if (Connu) return File.ReadAllText(Fichier).Trim(); }
            catch { }
            return Installation.Dossier;
        }
    }

    public static bool Connu => File.Exists(Fichier);

    public static void Noter(string racine)
    {
        Directory.CreateDirectory(Installation.Dossier);
        File.WriteAllText(Fichier, Path.GetFullPath(racine));
    }

    public static string Jeu(string racine) => Path.Combine(racine, "jeu");

    /// <summary>
    /// Déplace le jeu déjà téléchargé : simple renommage sur le même disque, sinon copie puis
    /// effacement de l'ancien dossier. L'avancement va de 0 à 1.
    /// </summary>
    public static void Deplacer(string de, string vers, Action<float, string?> avancement)
    {
        var source = Jeu(de);
        var cible = Jeu(vers);
        if (!Directory.Exists(source)) return;     // rien de téléchargé : rien à déplacer
        if (Directory.Exists(cible) && Directory.EnumerateFileSystemEntries(cible).Any())
            throw new InvalidOperationException(Langue.T("Le dossier {0} n est pas vide.", cible));
        if (Directory.EnumerateFileSystemEntries(source, "*", SearchOption.AllDirectories)
                     .Any(e => File.GetAttributes(e).HasFlag(FileAttributes.ReparsePoint)))
            throw new InvalidOperationException(Langue.T("Le dossier {0} contient des liens : deplacement impossible.", source));
        avancement(0, null);
        Directory.CreateDirectory(vers);
        if (Directory.Exists(cible)) Directory.Delete(cible);
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(source)), Path.GetPathRoot(Path.GetFullPath(cible)), StringComparison.OrdinalIgnoreCase))
            Directory.Move(source, cible);
        else
        {
            var fichiers = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            long total = Math.Max(1, fichiers.Sum(f => new FileInfo(f).Length)), copies = 0;
            foreach (var f in fichiers)
            {
                var dst = Path.Combine(cible, Path.GetRelativePath(source, f));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(f, dst);
                copies += new FileInfo(f).Length;
                avancement((float)copies / total, null);
            }
            Directory.Delete(source, true);
        }
        avancement(1, null);
    }

    /// <summary>--preparer-dossier (élevé) : crée le dossier et en donne le contrôle total au compte du joueur.</summary>
    public static int PreparerDossier(string dossier, string compte)
    {
        try
        {
            var info = Directory.CreateDirectory(dossier);
            var acl = info.GetAccessControl();
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(compte), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(acl);
            return 0;
        }
        catch (PlatformNotSupportedException) { return 0; }   // pas d'ACL hors de Windows : le dossier créé suffit
        catch (Exception) { return 1; }
    }
}
