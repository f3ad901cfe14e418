/*
 * Builds a Windows Forms window with one row per entry of a dictionary the caller supplies. Each
 * row shows the key as a label and an "Integruj" button that invokes the matching Action. The
 * static ShowIntegrationPanel enables visual styles and runs this window as the application's
 * message loop, so the call blocks until the window closes. The window height grows with the
 * number of entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace telviRio
{
    public class IntegrationWindow : Form
    {
        private Dictionary<string, Action> _integrationActions;
        public IntegrationWindow(Dictionary<string, Action> integrationActions)
        {
            // A null dictionary is rejected immediately because the layout reads its Count.
            _integrationActions = integrationActions ?? throw new ArgumentNullException(nameof(integrationActions));
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Konfigurowanie okna głównego
            this.Text = "Integracja K24";
            // Allows 100 px for the title bar and greeting plus 40 px per row; for example, three
            // actions give a 500x220 window.
            this.Size = new Size(500, 100 + _integrationActions.Count * 40);
            this.StartPosition = FormStartPosition.CenterScreen;

            // Etykieta z wiadomością powitalną
            Label welcomeLabel = new Label()
            {
                Text = "Witaj w panelu integracji K24. Wybierz program, z którym chcesz się zintegrować:",
                AutoSize = false,
                Width = 460,
                Height = 40,
                Location = new Point(10, 10)
            };
            this.Controls.Add(welcomeLabel);

            // Tworzenie przycisków dynamicznie na podstawie przekazanej listy akcji
            int yOffset = 60;
            // Rows start at y=60, below the 40 px greeting label, and move down 40 px each, in
            // dictionary enumeration order.
            foreach (var action in _integrationActions)
            {
                string key = action.Key;
                // Each button's click handler captures the Action of its own row.
                Action integrationAction = action.Value;

                // Etykieta z nazwą programu
                Label programLabel = new Label()
                {
                    Text = key,
                    AutoSize = true,
                    Location = new Point(10, yOffset + 5)
                };
                this.Controls.Add(programLabel);

                // Przycisk do uruchomienia akcji integracji
                Button integrateButton = new Button()
                {
                    Text = "Integruj",
                    Width = 100,
                    Location = new Point(300, yOffset)
                };
                integrateButton.Click += (sender, e) => integrationAction();
                this.Controls.Add(integrateButton);

                yOffset += 40;
            }
 
        }

        /// <summary>
        /// Główne okno aplikacji integracji
        /// </summary>
        /// <param name="integrationActions"></param>
        public static void ShowIntegrationPanel(Dictionary<string, Action> integrationActions)
        {
            // Inicjalizuje aplikację
            Application.EnableVisualStyles();
            // SetCompatibleTextRenderingDefault must be called before the process creates any
            // window, so this panel has to be the first form shown.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new IntegrationWindow(integrationActions));
           
        }
    }
}
