// Stand-in du jeu (le vrai n'est pas disponible ici) : montre qu'il a été lancé, depuis quel
// dossier et avec quel WELLEFEN_LANCEUR, puis reste ouvert une minute.
using System.Windows.Forms;

var texte = $"WelleFen lance depuis {Environment.CurrentDirectory} ; WELLEFEN_LANCEUR={Environment.GetEnvironmentVariable("WELLEFEN_LANCEUR")}";
Console.WriteLine(texte);
var fenetre = new Form { Text = "WelleFen (stand-in)", Width = 640, Height = 120 };
fenetre.Controls.Add(new Label { Text = texte, Dock = DockStyle.Fill });
var minuterie = new System.Windows.Forms.Timer { Interval = 60000, Enabled = true };
minuterie.Tick += (_, _) => fenetre.Close();
Application.Run(fenetre);
