/*
 * Drives the wizard's screens in a fixed order for a controller of type CT. StartCommon runs a
 * caller-supplied function that shows the database form and continues only if dbConnected is true
 * afterwards. It then shows the k24 login form and runs the invitation sequence. That sequence
 * fetches k24 clients, matches them to the companies read from the database, fetches tokens for
 * the matched profiles, writes the configuration and opens a report window. Shared state lives on
 * the controller and in this class's connection properties and dbConnected flag, and cancelling
 * any dialog exits the application.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace telviRio.integrator
{
    public abstract class BaseGuiController<CT> where CT : BaseERPIntegratorController
    {
        /// <summary>
        /// The integration controller that holds the company lists and the service client. It is
        /// assigned once, in the constructor.
        /// </summary>
        public CT controller;
        protected string helpUrl;

        public abstract void Start();

        internal abstract void InternalShowServerDataForm(Dictionary<string, string> data);

        public string serverName {
            get;
            set;
        }
        public string serverLogin
        { get; set; }

        public string databaseName
        { get; set; }
        public string serverPassword
        { get; set; }

        protected string calvitroEnv
        {
            get;
            set;
        }

        protected string erpDisplayName
        {
            get;
            set;
        }

        protected bool dbConnected
        { get; set; }
        /// <summary>
        /// calvitroEnv is normalised to end with a dot so it can be spliced between host labels: null
        /// or empty gives "", "dev" gives "dev.", and "dev." stays "dev.".
        /// </summary>
        public BaseGuiController(string envParam, CT controllerInstance)
        {
            if (envParam == null || envParam == "")
            {
                calvitroEnv = "";
            }
            else
            {
                calvitroEnv = envParam.EndsWith(".") ? envParam : envParam + ".";
            }
            reportForm = null;
            controller = controllerInstance;
        }

        /// <summary>
        /// An argument of "localhost" or "localhost." points all three services at local ports; any
        /// other value is inserted into the host names, and an empty one yields the base hosts.
        /// This must run before anything uses controller.calviTroServerService. It returns the
        /// database connection parameters that are handed to the server form.
        /// </summary>
        protected Dictionary<string, string> setUp()
        {
            if (calvitroEnv == "localhost.")
            {
                controller.calviTroServerService = new CalviTroServerService("http://localhost:9100", "http://localhost:8080", "http://localhost:9700");
            } 
            else
            {
                controller.calviTroServerService = new CalviTroServerService("https://konto." + calvitroEnv + "service.example", "https://api.faktury." + calvitroEnv + "service.example", "https://api.k24." + calvitroEnv + "service.example");
            }
                
            return controller.getDBConnectionParams();
        }
        public void StartCommon(Action<Dictionary<string, string>> serverFormDisplayFunc)
        {
            Dictionary<string, string> connParams = setUp();

            IntegratorLogWriter.LogWrite("Dane serwera DB zdefiniowane poprawnie");
            IntegratorLogWriter.LogWrite("Uruchamiam widok połączenia z bazą");
            serverFormDisplayFunc(connParams);

            // dbConnected is read only after the form function returns, and ShowServerDataForm
            // clears it at the start of every attempt.
            if (dbConnected)
            {
                IntegratorLogWriter.LogWrite("Uruchamiam widok połączenia z k24");
                if (ShowK24DataForm(new K24DataForm()))
                {
                    IntegratorLogWriter.LogWrite("Uruchamiam sekwencję integracji");
                    RunInvitationSequence();
                }
            }
            else
            {

                IntegratorLogWriter.LogWrite("Błąd połączenia z bazą, koniec pracy");
                // On failure a message is shown and then Application.Exit is called.
                MsgBox.Show("Praca integratora została zakończona błędem", "Informacja", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                System.Windows.Forms.Application.Exit();
            }
        }

        /// <summary>
        /// Closing an existing report first means a repeated run never leaves two report windows
        /// open. When the call comes from another thread, Invoke marshals the close to the form's
        /// UI thread.
        /// </summary>
        public void RunInvitationSequence()
        {
            // Close the report form if it's open
            if (reportForm != null)
            {
                if (reportForm.InvokeRequired)
                {
                    reportForm.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        reportForm.Close();
                    }));
                }
                else
                {
                    reportForm.Close();
                }
            }


            IntegratorLogWriter.LogWrite("Pobieram listę klientów z k24");
            controller.k24Clients = controller.calviTroServerService.GetK24Clients();
            IntegratorLogWriter.LogWrite("Matchuję klientów k24 z firmami");
            // The order matters: matching reads the k24Clients loaded just above. The log line and
            // the token fetch then read matchedList, and the fetch replaces matchedList with the
            // list it returns.
            controller.matchERPK24Companies(controller.erpCompanies);
            IntegratorLogWriter.LogWrite(string.Format("Pobieram tokeny pat dla {0} profili", controller.matchedList.Count));
            controller.matchedList = controller.calviTroServerService.fetchTokensForProfileIds(controller.matchedList);

            IntegratorLogWriter.LogWrite("Tworzę config.xml");
            // generateConfigXml runs only after matchedList has been replaced by the result of the
            // token fetch.
            controller.generateConfigXml();

            IntegratorLogWriter.LogWrite("Wyświetlam okno statusów połączenia klientów");
            StartIntegrationReport();
        }

        /// <summary>
        /// Reached only through the report's finalize button. It shows a success message naming the
        /// ERP and then exits the application.
        /// </summary>
        public void FinalizeReportSequence()
        {
            IntegratorLogWriter.LogWrite("Integracja zakończona pomyślnie.");
            MsgBox.Show("Integracja zakończona pomyślnie, możesz teraz rozpocząć pracę w " + erpDisplayName + ".", "Informacja", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Retries by recursion: a failed authorisation reopens the same form instance, so each
        /// failed attempt adds a stack frame. Cancelling or closing the dialog exits the
        /// application instead and returns false, so the caller goes no further.
        /// </summary>
        bool ShowK24DataForm(K24DataForm form)
        {
            System.Windows.Forms.DialogResult result = form.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {

                // Authorisation runs inside WaitingForm.RunWithLoading, which passes back the bool
                // that Authorize returns.
                bool k24Auth = WaitingForm.RunWithLoading("Łączenie z programem K24", () =>
                {
                    IntegratorLogWriter.LogWrite("Rozpoczynam próbę autentykacji w k24");
                    return controller.calviTroServerService.Authorize(form.K24Login, form.K24Password);
                });

                if (!k24Auth)
                {
                    return ShowK24DataForm(form);
                }

            }
            else
            {
                System.Windows.Forms.Application.Exit();
                return false;
            }
            return true;
        }

        protected void ShowServerDataForm(ServerDataForm form, Func<List<K24Person>> callback)
        {
         // Clearing the flag at the start of every attempt keeps a true value from an earlier
         // attempt from carrying over.
         dbConnected = false;
            System.Windows.Forms.DialogResult result = form.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // The connection properties are copied from the form before the callback runs, so
                // the callback can read them.
                serverName = form.serverName;
                databaseName = form.databaseName;
                serverLogin = form.serverLogin;
                serverPassword = form.serverPassword;

                // A null result counts as a failed connection and reopens the form recursively.
                controller.erpCompanies = WaitingForm.RunWithLoading("Łączenie z programem " + erpDisplayName, callback);

                if (controller.erpCompanies == null)
                {
                    ShowServerDataForm(form, callback);
                }
            }
            else
            {
                System.Windows.Forms.Application.Exit();
            }

           
        }
        /// <summary>
        /// Keeps the currently open report so RunInvitationSequence can close it before building a
        /// new one. It is null until the first report is shown.
        /// </summary>
        private IntegrationReportForm reportForm { get; set; }

        /// <summary>
        /// The report is shown modeless. If no message loop is running yet, Application.Run starts
        /// one with no main form, and that loop ends only when Application.Exit is called, as
        /// FinalizeReportSequence does.
        /// </summary>
        public void StartIntegrationReport()
        {
            reportForm = new IntegrationReportForm(controller.matchedList, controller.unmatchedList, erpDisplayName,  helpUrl);
            reportForm.OnFinalizeClicked += ReportForm_OnFinalizeClicked;
            reportForm.Show();

            if(!System.Windows.Forms.Application.MessageLoop)
            { 
            System.Windows.Forms.Application.Run();
            }
        }

        private void ReportForm_OnFinalizeClicked(object sender, EventArgs e)
        {
            IntegratorLogWriter.LogWrite("Klik zatwierdź i zakończ");
            FinalizeReportSequence();
        }

    }
}
