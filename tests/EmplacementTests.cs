/*
 * Checks that the chosen root is stored and read back, that a downloaded game moves with progress
 * from 0 to 1, and that a move into a non-empty jeu folder is refused before anything changes.
 */
namespace WelleFen.Lanceur.Tests;

public class EmplacementTests : Essai
{
    [Fact]
    public void GardeLeChoixEtDeplaceLeJeuAvecAvancement()
    {
        // No choice is expected yet in a new Essai, so Racine falls back to Installation.Dossier.
        Assert.False(Emplacement.Connu);
        Assert.Equal(Installation.Dossier, Emplacement.Racine);
        var de = Path.Combine(Dossier, "a");
        var vers = Path.Combine(Dossier, "b");
        Emplacement.Noter(de);
        Assert.True(Emplacement.Connu);
        Assert.Equal(de, Emplacement.Racine);

        Directory.CreateDirectory(Path.Combine(Emplacement.Jeu(de), "Content"));
        File.WriteAllText(Path.Combine(Emplacement.Jeu(de), "Content", "donnees.pak"), "d");
        var avancement = new List<float>();
        // Both folders are under the same temp folder, so Deplacer takes the rename branch and
        // reports only 0 and 1.
        Emplacement.Deplacer(de, vers, (p, _) => avancement.Add(p));

        Assert.Equal("d", File.ReadAllText(Path.Combine(Emplacement.Jeu(vers), "Content", "donnees.pak")));
        Assert.False(Directory.Exists(Emplacement.Jeu(de)));
        Assert.Equal(0, avancement.First());
        Assert.Equal(1, avancement.Last());
    }

    [Fact]
    public void RefuseUnDossierQuiNEstPasVide()
    {
        var de = Path.Combine(Dossier, "a");
        var vers = Path.Combine(Dossier, "b");
        Directory.CreateDirectory(Emplacement.Jeu(de));
        Directory.CreateDirectory(Emplacement.Jeu(vers));
        File.WriteAllText(Path.Combine(Emplacement.Jeu(vers), "autre.txt"), "");

        var ex = Assert.Throws<InvalidOperationException>(() => Emplacement.Deplacer(de, vers, (_, _) => { }));
        Assert.Equal(Langue.T("Le dossier {0} n est pas vide.", Emplacement.Jeu(vers)), ex.Message);
        // The emptiness check throws before any folder is created or moved.
        Assert.True(Directory.Exists(Emplacement.Jeu(de)));
    }
}
