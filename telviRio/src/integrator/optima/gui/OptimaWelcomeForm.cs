/*
 * First screen of the Optima integration: says what the integrator will do and where it reads the
 * companies from. "Dalej" closes it with OK and "Anuluj" with Cancel; closing it with the close box
 * asks whether to stop the integration.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telviRio.integrator.optima.gui
{
    public class OptimaWelcomeForm : WizardForm
    {
        public OptimaWelcomeForm()
        {
            this.Text = "Integracja K24 z Comarch ERP Optima";
            this.ClientSize = new Size(480, 230);

            this.Controls.Add(new Label()
            {
                Text = "Witaj w integratorze K24 z programem Comarch ERP Optima.\n\n" +
                       "Integrator odczyta listę firm z pliku kontrahenci.csv w folderze Dokumenty\\k24optima " +
                       "(pierwszy wiersz to nagłówek, kolejne: identyfikator;nazwa;NIP), " +
                       "połączy je po numerze NIP z klientami Twojego konta K24 i zapisze konfigurację integracji.\n\n" +
                       "Kliknij \"Dalej\", aby zalogować się do K24.",
                AutoSize = false,
                Width = 460,
                Height = 150,
                Location = new Point(10, 10)
            });

            AddWizardButtons("Dalej", 260, 185);
        }
    }
}
