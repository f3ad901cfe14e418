/*
 * Drives the setup GUI for the Optima integration on top of BaseGuiController. Start puts a
 * CdnOptima instance on the controller and gives InternalShowWelcomeForm to StartCommon as the
 * first screen. Confirming the welcome form loads the company list from a semicolon-separated CSV
 * in the user's Documents folder. GetOptimaCompanies is the database path: ShowServerDataForm uses
 * it as the callback that reads the configuration database and then the companies. Both paths
 * store their result on the shared controller and set dbConnected only when a list was obtained.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace telviRio.integrator.optima.gui
{
    public class OptimaGuiController : BaseGuiController<OptimaIntegratorController>
    {
        public OptimaGuiController(String envParam) : base(envParam, new OptimaIntegratorController())
        {
            this.erpDisplayName = "Optima";
            this.helpUrl = "https://help.example/k24/optima/";
        }

        public override void Start()
        {
            // The CdnOptima instance must exist before StartCommon runs, because
            // GetOptimaCompanies calls controller.optima when the server form is used.
            controller.optima = new CdnOptima();
            StartCommon(InternalShowWelcomeForm);            
        }

        internal void InternalShowWelcomeForm(Dictionary<string, string> data)
        {
            var welcomeForm = new OptimaWelcomeForm();
            
            // Any result other than OK, such as closing the dialog, ends the application.
            if (welcomeForm.ShowDialog() == DialogResult.OK)
            {
                var compList = GetOptimaCompaniesFromCsv();
                // A null list means reading the CSV failed and was already reported, so
                // erpCompanies and dbConnected stay unchanged. An empty file still yields an
                // empty, non-null list and counts as connected.
                if (compList != null)
                {
                    controller.erpCompanies = compList;
                    dbConnected = true;
                }

            }
            else
            {
                Application.Exit();
            }
        }

        internal override void InternalShowServerDataForm(Dictionary<string, string> data)
        {
            var serverDataForm = new OptimaServerDataForm(data);
            ShowServerDataForm(serverDataForm, GetOptimaCompanies);
            
        }

        private List<K24Person> GetOptimaCompaniesFromCsv()
        {
            var people = new List<K24Person>();

            try
            {
                // Resolves to %USERPROFILE%\Documents\k24<erpName>\kontrahenci.csv. A missing
                // USERPROFILE variable or a missing file throws, and the catch below handles it.
                var path = Path.Combine(
                        Environment.GetEnvironmentVariable("USERPROFILE"),
                        "Documents",
                        "k24" + controller.erpName,
                        "kontrahenci.csv"
                        );

                var lines = File.ReadAllLines(path);

                // Starts at index 1 to skip the header row. A row needs at least three
                // ';'-separated columns. For example "12;Firma;123" gives erpId "12", name "Firma"
                // and NIP "123". Extra columns are ignored and shorter rows are skipped.
                for (int i = 1; i < lines.Length; i++)
                {

                    string[] cols = lines[i].Split(';');

                    if (cols.Length >= 3)
                    {
                        people.Add(new K24Person()
                        {
                            erpId = cols[0].Trim(),
                            name = cols[1].Trim(),
                            NIP = cols[2].Trim()
                        });
                    }
                }

                return people;
            }
            catch (Exception e)
            {
                MsgBox.Show("Błąd podczas odczytu pliku CSV z firmami: " + e.Message);
                return null;
            }
        }


        List<K24Person> GetOptimaCompanies()
        {
            // Uses the server fields filled in from the server form. The configuration database
            // found here is then read for the list of client databases.
            controller.configDatabase = controller.optima.getDatabaseConfig(serverName, databaseName, serverLogin, serverPassword);

            controller.optimaDatabaseDict = controller.optima.ReadConfigDatabase(controller.configDatabase);
            // With no client databases it reports the problem and returns null without setting
            // dbConnected.
            if (controller.optimaDatabaseDict.Count == 0)
            {
                MsgBox.Show("Nie znaleziono żadnej bazy danych klientów. Dodaj klientów, a następnie użyj programu do wdrożenia ponownie.");
                return null;
            }
            
            var companies = controller.getOptimaCompanies();
            dbConnected = true;
            return companies;
        }
    }



    public class OptimaServerDataForm : ServerDataForm
    {
        public OptimaServerDataForm(Dictionary<string, string> connParams = null) : base(connParams, "Optima", "CDN_KNF_Konfiguracja")
        {
        }
    }
}
