/*
 * Runs the Wapro integration either from the GUI or as a profile-driven import or export. Start
 * opens the server data form directly; the form's callback creates the adapter from the entered
 * fields and loads the companies. The import sequence builds the adapter from the connection
 * parameters returned by setUp and asks for the password through the same form when SQL
 * authentication is configured. It then calls importFromWapro; the export sequence calls
 * exportToWapro.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using telviRio.integrator.optima.gui;

namespace telviRio.integrator.wapro.gui
{
    class WaproGuiController : BaseGuiController<WaproIntegratorController>
    {
        string profileId;

        public WaproGuiController(String envParam, String profileId = null) : base(envParam, new WaproIntegratorController())
        {
            this.erpDisplayName = "Wapro";
            this.profileId = profileId;
            this.helpUrl = null;
        }

        /// <summary>
        /// There is no welcome form; the server data form is the first screen.
        /// </summary>
        public override void Start()
        {
            StartCommon(InternalShowServerDataForm);
        }

        internal override void InternalShowServerDataForm(Dictionary<string, string> data)
        {
            var serverDataForm = new WaproServerDataForm(data);

            // The callback reads serverName, databaseName, serverLogin and serverPassword as
            // filled in from the form. The new adapter stays on the controller for later use.
            ShowServerDataForm(serverDataForm, () => {
                controller.adapter = new WaproSqlAdapter(serverName, databaseName, serverLogin, serverPassword);
                System.Data.SqlClient.SqlConnection conn = controller.adapter.connect();
                var companies = controller.getWaproCompanies(controller.adapter, conn);
                dbConnected = true;
                return companies;
            });

        }

        #region Inicjowanie tunelu do bazy Wapro i wywolanie importu w kontrolerze

        public void RunK24ImportSequence(String profileId = null)
        {
            // Set before anything is logged so the following log lines carry the ERP name.
            ImpExpLogWriter.erpName = controller.erpName;
            Dictionary<string, string> connParams = setUp();
            this.profileId = profileId;
            ImpExpLogWriter.LogWrite("Setup sekwencji importu danych zakończony");
            // A "User Id" key means SQL authentication, whose password is not in the connection
            // parameters, so the user is asked for it. Otherwise Windows authentication is used
            // with no credentials.
            if (connParams.ContainsKey("User Id"))
            {
                ImpExpLogWriter.LogWrite("W connection stringu znaleziono informacje o autentykacji hasłem, wyświetlam dialog o hasło.");
                PromptForPasswordOnK24Import(connParams);
            }
            else
            {
                ImpExpLogWriter.LogWrite("Connection string ma Windows Authentication, tworzę adapter");
                controller.adapter = new WaproSqlAdapter(connParams["Server"], connParams["Database"], null, null);
            }
            
            // When no adapter was created, for example because the password prompt's callback did
            // not run, nothing is imported.
            if(controller.adapter != null)
            {
                if (controller.importFromWapro(profileId))
                    MsgBox.Show("Dane zsynchronizowane pomyślnie");

            } else
            {
                ImpExpLogWriter.LogWrite("Błąd tworzenia adaptera sql, koniec pracy");
            }

        }

        /// <summary>
        /// Shows the server form prefilled with data only to collect credentials. The callback
        /// returns an empty list since no companies are needed.
        /// </summary>
        private void PromptForPasswordOnK24Import(Dictionary<string, string> data)
        {
            var serverDataForm = new WaproServerDataForm(data);

            ShowServerDataForm(serverDataForm, () => {
                ImpExpLogWriter.LogWrite("Hasło do bazy odczytane, tworzę adapter");
                controller.adapter = new WaproSqlAdapter(serverName, databaseName, serverLogin, serverPassword);
                return new List<K24Person>();
            });
        }

        #endregion
        #region Inicjowanie tunelu do bazy Wapro i wywolanie eksportu w kontrolerze

        /// <summary>
        /// Exceptions from exportToWapro propagate, so the success message appears only after the
        /// XML file was saved.
        /// </summary>
        public void RunK24ExportSequence(String profileId = null)
        {
            ImpExpLogWriter.erpName = controller.erpName;
            setUp();
            ImpExpLogWriter.LogWrite("Setup sekwencji importu danych zakończony");
            this.profileId = profileId;            
            controller.exportToWapro(profileId);

            MsgBox.Show("Plik wymiany zapisany pomyślnie. Zaimportuj go w programie WAPRO Kaper.");

        }

        #endregion
    }

    public class WaproServerDataForm : ServerDataForm
    {
        public WaproServerDataForm(Dictionary<string, string> connParams = null): base(connParams, "Wapro", null)
        {
        }
    }



}
