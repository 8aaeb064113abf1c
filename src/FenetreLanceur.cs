namespace WelleFen.Lanceur;

// Fenêtre principale : ligne d'état, barre de progression et vitesse de téléchargement.
internal sealed class FenetreLanceur : Form
{
    private readonly Label _etat = new() { Left = 16, Top = 16, Width = 440, Height = 40, Text = Langue.T("Demarrage...") };
    private readonly ProgressBar _barre = new() { Left = 16, Top = 64, Width = 440, Height = 22, Maximum = 1000 };
    private readonly Label _debit = new() { Left = 16, Top = 94, Width = 440, Height = 20 };

    public FenetreLanceur()
    {
        Text = "WELLEFEN";
        ClientSize = new Size(472, 126);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.AddRange([_etat, _barre, _debit]);
    }

    /// <summary>Ligne d'état ; appelable depuis n'importe quel fil.</summary>
    public void Dire(string texte) => Sur(() => _etat.Text = texte);

    /// <summary>Avancement de 0 à 1 et vitesse (null : rien).</summary>
    public void Avancement(float p, string? debit) => Sur(() =>
    {
        _barre.Value = (int)(Math.Max(0, Math.Min(1, p)) * _barre.Maximum);
        _debit.Text = debit ?? "";
    });

    private void Sur(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}
