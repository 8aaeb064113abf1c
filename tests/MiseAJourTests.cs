/*
 * Tests Program's update steps on a temp game folder: choosing which published files to fetch,
 * refusing paths that leave the folder, removing files no longer published, and resuming a partial
 * download from the local server.
 */
namespace WelleFen.Lanceur.Tests;

public class MiseAJourTests : Essai
{
    private string Jeu => Path.Combine(Dossier, "jeu");

    /// <summary>
    /// Writes the file and returns a manifest entry with its real hash and size.
    /// </summary>
    private Program.Fichier Ecrire(string chemin, string contenu)
    {
        var f = Path.Combine(Jeu, chemin);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, contenu);
        return new Program.Fichier(chemin, Program.EmpreinteFichier(f), new FileInfo(f).Length);
    }

    [Fact]
    public void NeCompleteQueCeQuiManqueOuDiffere()
    {
        var bon = Ecrire("bon.pak", "bon");
        // abime keeps its own content but is listed with bon's hash, so the disk no longer matches
        // the manifest.
        var abime = Ecrire("abime.pak", "abime") with { Empreinte = bon.Empreinte };
        var manquant = Ecrire("manquant.pak", "x");
        File.Delete(Path.Combine(Jeu, "manquant.pak"));
        var change = Ecrire("change.pak", "ancien");
        var connu = Ecrire("connu.pak", "lu une fois");
        // The __lanceur__ entry must never come back as a game file.
        var distant = new Program.Manifeste("2", [bon, abime, manquant, change with { Empreinte = "nouvelle" }, connu,
                                                  new Program.Fichier("__lanceur__", "l", 1)]);
        // connu.pak a changé sur le disque, mais son empreinte notée fait foi.
        File.WriteAllText(Path.Combine(Jeu, "connu.pak"), "autre");
        var local = new Program.Manifeste("1", [change, connu]);

        var aTelecharger = Program.ACompleter(Jeu, distant, local).Select(f => f.Chemin).OrderBy(c => c);
        // bon and connu match, so only the damaged, changed and missing files remain.
        Assert.Equal(["abime.pak", "change.pak", "manquant.pak"], aTelecharger);
    }

    [Fact]
    public void RefuseUnCheminHorsDuJeu()
    {
        // "../" would resolve outside the game folder.
        var distant = new Program.Manifeste("1", [new Program.Fichier("../dehors.exe", "e", 1)]);
        Assert.Throws<InvalidOperationException>(() => Program.ACompleter(Jeu, distant, null));
    }

    [Fact]
    public void NettoieCeQuiNEstPlusPublieSaufSavedEtManifeste()
    {
        var garde = Ecrire("Content/garde.pak", "g");
        Ecrire("Content/retire.pak", "r");
        Ecrire("Saved/partie.sav", "s");
        Ecrire("Content/Saved/config.ini", "c");
        Ecrire("manifest.json", "{}");

        Program.Nettoyer(Jeu, new Program.Manifeste("2", [garde]));

        var restants = Directory.GetFiles(Jeu, "*", SearchOption.AllDirectories)
                                .Select(f => f.Substring(Jeu.Length + 1).Replace('\\', '/')).OrderBy(c => c, StringComparer.Ordinal);
        // Ordinal order puts "Content/Saved" before "Content/garde" because 'S' sorts before 'g';
        // only retire.pak is removed, and Saved folders at any depth are kept.
        Assert.Equal(["Content/Saved/config.ini", "Content/garde.pak", "Saved/partie.sav", "manifest.json"], restants);
    }

    [Fact]
    public async Task ReprendUnTelechargementEtRejetteUnDebutCorrompu()
    {
        Publier("gros.pak", "0123456789");
        Servir();
        var f = new Program.Fichier("gros.pak", Program.EmpreinteFichier(Path.Combine(Publie, "gros.pak")), 10);
        var url = $"{Url}/manifest.json";
        // The server fills its hash-to-file map only while building a manifest, so objects are not
        // found before this request.
        await Program.Http.GetStringAsync(url);       // le serveur publie ses objets
        var temporaire = Path.Combine(Dossier, "gros.pak.telechargement");
        long lus = 0;

        // Five correct bytes are already present; the download resumes and the callback totals 10,
        // the whole size.
        File.WriteAllText(temporaire, "01234");
        Assert.True(await Program.TelechargerVers($"{Url}/objets/{f.Empreinte}", temporaire, f, n => lus += n));
        Assert.Equal("0123456789", File.ReadAllText(temporaire));
        Assert.Equal(10, lus);

        lus = 0;
        // Wrong first bytes make the result false, delete the file and report no progress.
        File.WriteAllText(temporaire, "abcde");
        Assert.False(await Program.TelechargerVers($"{Url}/objets/{f.Empreinte}", temporaire, f, n => lus += n));
        Assert.False(File.Exists(temporaire));
        Assert.Equal(0, lus);
    }
}
