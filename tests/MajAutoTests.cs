/*
 * Builds a game folder with an old file, and a waiting folder from MajAuto.Attente that holds a
 * new file and a pret.json manifest. The tests check that InstallerEnAttente installs that copy
 * only when its version matches the published one.
 */
using System.Text.Json;

namespace WelleFen.Lanceur.Tests;

public class MajAutoTests : Essai
{
    private string Jeu => Path.Combine(Dossier, "jeu");

    /// <summary>
    /// pret.json receives versionPrete, while the returned published manifest carries
    /// versionPubliee; both list the same file with its real hash and a size of 1.
    /// </summary>
    private Program.Manifeste Preparer(string versionPrete, string versionPubliee)
    {
        var attente = MajAuto.Attente(Jeu);
        Directory.CreateDirectory(Path.Combine(attente, "Content"));
        Directory.CreateDirectory(Jeu);
        File.WriteAllText(Path.Combine(Jeu, "ancien.pak"), "a");
        var f = Path.Combine(attente, "Content", "nouveau.pak");
        File.WriteAllText(f, "n");
        var fichiers = new[] { new Program.Fichier("Content/nouveau.pak", Program.EmpreinteFichier(f), 1) };
        File.WriteAllText(Path.Combine(attente, "pret.json"), JsonSerializer.Serialize(new Program.Manifeste(versionPrete, fichiers)));
        return new Program.Manifeste(versionPubliee, fichiers);
    }

    [Fact]
    public void InstalleLaCopiePrete()
    {
        var distant = Preparer("7", "7");

        Assert.True(MajAuto.InstallerEnAttente(Jeu, distant));
        Assert.Equal("n", File.ReadAllText(Path.Combine(Jeu, "Content", "nouveau.pak")));
        Assert.False(File.Exists(Path.Combine(Jeu, "ancien.pak")));
        Assert.Equal("7", Program.LireManifesteLocal(Jeu)!.Version);
        Assert.False(Directory.Exists(MajAuto.Attente(Jeu)));
    }

    [Fact]
    public void JetteUneCopiePreteDUneAutreVersion()
    {
        var distant = Preparer("6", "7");

        // Version 6 is ready but 7 is published.
        Assert.False(MajAuto.InstallerEnAttente(Jeu, distant));
        Assert.False(Directory.Exists(MajAuto.Attente(Jeu)));
        Assert.True(File.Exists(Path.Combine(Jeu, "ancien.pak")));
    }
}
