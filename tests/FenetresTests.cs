/*
 * Calls Dire and Avancement from another thread, then pumps window messages until the updates they
 * posted with BeginInvoke have run on the window's thread.
 */
using System.Windows.Forms;

namespace WelleFen.Lanceur.Tests;

public class FenetresTests
{
    [Fact]
    public void LaFenetreDitEtAvanceDepuisUnAutreFil()
    {
        using var fenetre = new FenetreLanceur();
        fenetre.Show();
        // Labels are added status first and speed last, so First and Last pick them out.
        var etat = fenetre.Controls.OfType<Label>().First();
        Assert.Equal(Langue.T("Demarrage..."), etat.Text);

        var fil = new Thread(() => { fenetre.Dire("Mise a jour terminee."); fenetre.Avancement(0.5f, "2,0 Mo/s"); });
        fil.Start();
        fil.Join();
        var fin = DateTime.UtcNow.AddSeconds(10);
        while (etat.Text != "Mise a jour terminee." && DateTime.UtcNow < fin) Application.DoEvents();
        // This extra pass runs the Avancement update, which was posted after the Dire one.
        Application.DoEvents();

        Assert.Equal("Mise a jour terminee.", etat.Text);
        // 0.5 times the bar's maximum of 1000.
        Assert.Equal(500, fenetre.Controls.OfType<ProgressBar>().Single().Value);
        Assert.Equal("2,0 Mo/s", fenetre.Controls.OfType<Label>().Last().Text);
    }
}
