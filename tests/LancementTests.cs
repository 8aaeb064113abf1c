/*
 * Runs the built launcher as a separate process against the local update server and watches its
 * output for the line that the published WelleFen.exe prints once it is started.
 */
using System.Diagnostics;

namespace WelleFen.Lanceur.Tests;

// Le lanceur tel qu'un joueur le lance : exe seul, sous Mono et Xvfb, contre le serveur stand-in.
public class LancementTests : Essai
{
    private static string Lanceur => Binaire(Installation.NomExe);

    [Fact]
    public void SInstalleMetLeJeuAJourEtLeLanceMemeHorsLigne()
    {
        // The WelleFen.exe built with the tests is published, so the launcher has something to
        // download and start.
        File.Copy(Binaire("WelleFen.exe"), Path.Combine(Publie, "WelleFen.exe"));
        Publier("Content/donnees.pak", "contenu");
        Servir();
        var racine = Path.Combine(Dossier, "bibliotheque");
        Emplacement.Noter(racine);
        // A copy in a downloads folder, run as a player would run it; the game is then expected to
        // see Installation.Executable as its launcher, not this copy.
        var seul = Path.Combine(Dossier, "telechargements", Installation.NomExe);
        Directory.CreateDirectory(Path.GetDirectoryName(seul)!);
        File.Copy(Lanceur, seul);

        var jeu = Emplacement.Jeu(racine);
        var ligne = Lancer(seul, "WelleFen lance depuis");
        // The game must start from the jeu folder under the recorded root.
        Assert.Equal($"WelleFen lance depuis {jeu} ; WELLEFEN_LANCEUR={Installation.Executable}", ligne);
        Assert.Equal("contenu", File.ReadAllText(Path.Combine(jeu, "Content", "donnees.pak")));
        Assert.NotNull(Program.LireManifesteLocal(jeu));

        Arreter();      // hors ligne : la version installée se lance
        Assert.Contains(jeu, Lancer(Installation.Executable, "WelleFen lance depuis"));
    }

    [Fact]
    public void SeRemplaceParLeLanceurPublieEtLeRelance()
    {
        Publier("Content/donnees.pak", "contenu");
        // Le « nouveau lanceur » publié est le jeu stand-in : relancé par le script de relais, il se montre.
        var nouveau = Binaire("WelleFen.exe");
        Servir(nouveau);
        Emplacement.Noter(Path.Combine(Dossier, "bibliotheque"));
        Directory.CreateDirectory(Installe);
        File.Copy(Lanceur, Installation.Executable);

        Lancer(Installation.Executable, "WelleFen lance depuis");
        // The installed launcher must end up byte for byte equal to the published one, with no
        // .nouveau file left beside it.
        Assert.Equal(File.ReadAllBytes(nouveau), File.ReadAllBytes(Installation.Executable));
        Assert.False(File.Exists(Installation.Executable + ".nouveau"));
    }

    [Fact]
    public void PrepareUnDossierProtege()
    {
        var dossier = Path.Combine(Dossier, "Program Files", "WELLEFEN");
        // The SID only has to be well formed; PreparerDossier returns 0 after setting the rule and
        // also where ACLs are not supported.
        using var p = Process.Start(new ProcessStartInfo(Lanceur, $"--preparer-dossier \"{dossier}\" S-1-5-21-1-2-3-1001") { UseShellExecute = false })!;
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        Assert.True(Directory.Exists(dossier));
    }
}
