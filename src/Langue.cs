/*
 * Picks the launcher language once, when the class is first used, and translates fixed French
 * texts into English or Spanish. Detecter reads a "langue=" line from a settings file under
 * ApplicationData. If no valid value is found, it uses the Windows UI language. The result is
 * stored in Code, and both T overloads read it on every call. The French text is the lookup key
 * into Textes, so any text missing from the table is shown in French whatever the language.
 */
using System.Globalization;

namespace WelleFen.Lanceur;

// Langue du lanceur : fr, en ou es.
// Ordre de résolution :
//   1. reglages.txt, dossier ApplicationData\WELLEFEN (repli : ApplicationData\RedLineOps) ;
//   2. langue de l'UI Windows, repli anglais.
internal static class Langue
{
    // "fr", "en" ou "es", choisi au démarrage (aucun changement en cours d'exécution).
    public static readonly string Code = Detecter();

    /// <summary>
    /// Runs from the static initializer of Code, which comes before Textes in the class, so Textes
    /// is still null at this point and calling T from here would fail. The loop returns the first
    /// line that both names langue and carries a valid value. An invalid entry is skipped, so
    /// "langue=de" followed by "langue=es" gives "es".
    /// </summary>
    private static string Detecter()
    {
        // Any I/O error, such as an unreadable file or a denied folder, is swallowed and leads to
        // the UI-language fallback below.
        try
        {
            // Roaming ApplicationData is the root for both candidate settings folders.
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The first candidate is WELLEFEN\reglages.txt; the RedLineOps path replaces it only
            // when this file is missing.
            var reglages = Path.Combine(roaming, "WELLEFEN", "reglages.txt");
            // The RedLineOps file is read only when the WELLEFEN file does not exist. It is not
            // used when the WELLEFEN file exists but has no valid langue.
            if (!File.Exists(reglages))
                reglages = Path.Combine(roaming, "RedLineOps", "reglages.txt");
            // When neither file exists the loop is skipped entirely and the culture fallback
            // decides.
            if (File.Exists(reglages))
                foreach (var ligne in File.ReadAllLines(reglages))
                {
                    // Only the first '=' splits the line. A line with no '=' gives -1 and one
                    // starting with '=' gives 0, so the check below rejects both.
                    var i = ligne.IndexOf('=');
                    // The key is trimmed and compared case-sensitively, so " langue = es " matches
                    // but "Langue=es" does not.
                    if (i > 0 && ligne[..i].Trim() == "langue")
                    {
                        // Everything after the first '=' is the value, so "langue=fr=x" yields
                        // "fr=x" and is rejected below.
                        var valeur = ligne[(i + 1)..].Trim();
                        // Only these exact lowercase codes are accepted; "FR" or "english" fall
                        // through to the next line or to the culture fallback.
                        if (valeur == "fr" || valeur == "en" || valeur == "es") return valeur;
                    }
                }
        }
        catch (Exception) { }
        // Only the language part of the UI culture counts. For example, fr-CA gives "fr", es-MX
        // gives "es", and de-DE or any other language gives "en".
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "fr" => "fr",
            "es" => "es",
            _ => "en",
        };
    }

    // fr est la clé : le français passe tel quel ; toute chaîne absente du tableau
    // reste en français.
    public static string T(string fr)
        => Code == "fr" || !Textes.TryGetValue(fr, out var t)
            ? fr : Code == "es" ? t.es : t.en;

    /// <summary>
    /// The text is translated first and the arguments are inserted afterwards, so the placeholders
    /// in the en or es strings receive the values. Number formatting follows CurrentCulture, not
    /// Code, so "{0:0.0} Go" with 2.5 under a French culture and English Code shows "2,5 GB". If
    /// the args do not fill every placeholder index, string.Format throws a FormatException.
    /// </summary>
    public static string T(string fr, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(fr), args);

    // Traductions anglaise et espagnole, indexées par le texte français.
    private static readonly Dictionary<string, (string en, string es)> Textes = new()
    {
        ["Demarrage..."] = ("Starting...", "Iniciando..."),
        ["WELLEFEN - Achat de credits"] = ("WELLEFEN - Buy credits", "WELLEFEN - Compra de créditos"),
        ["Installation..."] = ("Installing...", "Instalando..."),
        // fenêtres d'erreur
        ["WELLEFEN n est pas encore disponible. Reviens bientot !"] =
            ("WELLEFEN is not available yet. Come back soon!", "WELLEFEN aún no está disponible. ¡Vuelve pronto!"),
        ["Le jeu est introuvable apres la mise a jour."] =
            ("The game can't be found after the update.", "No se encuentra el juego tras la actualización."),
        ["WELLEFEN est deja ouvert."] =
            ("The game is already running.", "El juego ya está abierto."),
        ["Ferme le jeu (ou termine « WELLEFEN » dans le Gestionnaire des taches), puis relance : la mise a jour pourra s installer."] =
            ("Close the game (or end \"WELLEFEN\" in Task Manager), then restart: the update can then install.",
             "Cierra el juego (o finaliza \"WELLEFEN\" en el Administrador de tareas) y vuelve a abrir: la actualización podrá instalarse."),
        ["Une mise a jour est deja en cours. Relance WELLEFEN dans quelques minutes."] =
            ("An update is already in progress. Restart WELLEFEN in a few minutes.",
             "Ya hay una actualización en curso. Vuelve a abrir WELLEFEN en unos minutos."),
        // mises à jour — lignes de progression
        ["Verification des mises a jour..."] = ("Checking for updates...", "Buscando actualizaciones..."),
        ["Version {0} a jour."] = ("Version {0} up to date.", "Versión {0} actualizada."),
        ["Mise a jour {0} : {1} fichier(s), {2}"] = ("Update {0}: {1} file(s), {2}", "Actualización {0}: {1} archivo(s), {2}"),
        ["{0:0.0} Go"] = ("{0:0.0} GB", "{0:0.0} GB"),
        ["{0:0} Mo"] = ("{0:0} MB", "{0:0} MB"),
        ["{0:0.0} Mo/s"] = ("{0:0.0} MB/s", "{0:0.0} MB/s"),
        ["Verification des fichiers deja telecharges..."] =
            ("Checking files already downloaded...", "Comprobando los archivos ya descargados..."),
        ["Mise a jour terminee."] = ("Update complete.", "Actualización terminada."),
        ["Hors ligne : lancement de la version installee."] =
            ("Offline: launching the installed version.", "Sin conexión: se inicia la versión instalada."),
        ["Mise a jour impossible ({0}) : lancement de la version installee."] =
            ("Update failed ({0}): launching the installed version.", "No se pudo actualizar ({0}): se inicia la versión instalada."),
        ["Impossible de telecharger le jeu.\n\n{0}\n\nVerifie ta connexion et relance."] =
            ("Unable to download the game.\n\n{0}\n\nCheck your connection and restart.",
             "No se pudo descargar el juego.\n\n{0}\n\nComprueba tu conexión y vuelve a abrir."),
        ["Mise a jour du lanceur..."] = ("Updating the launcher...", "Actualizando el lanzador..."),
        // emplacement du jeu
        ["Changer l emplacement du jeu"] = ("Change the game location", "Cambiar la ubicación del juego"),
        ["Ou installer WELLEFEN ?"] = ("Where should WELLEFEN be installed?", "¿Dónde instalar WELLEFEN?"),
        ["Prevois environ 80 Go : le jeu (38 Go) et son cache de textures, qui se remplit en jouant."] =
            ("Plan for about 80 GB: the game (38 GB) and its texture cache, which fills up as you play.",
             "Prevé unos 80 GB: el juego (38 GB) y su caché de texturas, que se llena al jugar."),
        ["Parcourir..."] = ("Browse...", "Examinar..."),
        ["Deplacer ici"] = ("Move here", "Mover aquí"),
        ["Installer ici"] = ("Install here", "Instalar aquí"),
        ["libres"] = ("free", "libres"),
        ["Dossier d installation de WELLEFEN"] = ("WELLEFEN install folder", "Carpeta de instalación de WELLEFEN"),
        ["{0} est protege par Windows. Autoriser WELLEFEN a s y installer ? (Windows va demander une autorisation administrateur, une seule fois.)"] =
            ("{0} is protected by Windows. Allow WELLEFEN to install there? (Windows will ask for administrator permission, just once.)",
             "{0} está protegido por Windows. ¿Permitir que WELLEFEN se instale ahí? (Windows pedirá permiso de administrador una sola vez.)"),
        ["Impossible d ecrire dans {0}. Choisis un autre disque ou dossier."] =
            ("Can't write to {0}. Pick another drive or folder.", "No se puede escribir en {0}. Elige otro disco o carpeta."),
        ["Attention : {0} libres seulement sur ce disque (environ 80 Go conseilles)."] =
            ("Warning: only {0} free on this drive (about 80 GB recommended).", "Atención: solo {0} libres en este disco (se recomiendan unos 80 GB)."),
        ["Deplacement du jeu..."] = ("Moving the game...", "Moviendo el juego..."),
        ["Deplacement impossible : {0}"] = ("Unable to move the game: {0}", "No se pudo mover el juego: {0}"),
        // messages de l'installation
        ["Le dossier {0} n est pas vide."] = ("The folder {0} is not empty.", "La carpeta {0} no está vacía."),
        ["Le dossier {0} contient des liens : deplacement impossible."] =
            ("The folder {0} contains links: can't move it.", "La carpeta {0} contiene enlaces: no se puede mover."),
        ["Fichier corrompu au telechargement : {0}"] = ("File corrupted during download: {0}", "Archivo dañado durante la descarga: {0}"),
        // boîte système — notifications et infobulle
        ["Mises a jour automatiques en arriere-plan"] =
            ("Automatic background updates", "Actualizaciones automáticas en segundo plano"),
        ["mises a jour automatiques"] = ("automatic updates", "actualizaciones automáticas"),
        ["Mises a jour automatiques"] = ("Automatic updates", "Actualizaciones automáticas"),
        ["Lancer WELLEFEN"] = ("Launch WELLEFEN", "Iniciar WELLEFEN"),
        ["Quitter"] = ("Quit", "Salir"),
        ["Mise a jour {0} prete : elle s installe des que le jeu est ferme."] =
            ("Update {0} ready: it installs as soon as the game is closed.", "Actualización {0} lista: se instala en cuanto se cierre el juego."),
        ["Mise a jour {0} installee."] = ("Update {0} installed.", "Actualización {0} instalada."),
        ["Mise a jour preparee en arriere-plan installee."] =
            ("Background update installed.", "Actualización preparada en segundo plano instalada."),
    };
}
