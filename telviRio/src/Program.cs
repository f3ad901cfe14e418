/*
 * Start of the K24 integrator. The first argument is the environment of the K24 services
 * ("localhost" points them at local ports, none gives the production hosts).
 *   K24Integrator.exe <env>                    the integration panel (Optima, Wapro)
 *   K24Integrator.exe <env> import <profileId>  Wapro data of the profile sent to K24
 *   K24Integrator.exe <env> export <profileId>  K24 data of the profile saved for Wapro
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using telviRio.integrator;
using telviRio.integrator.optima.gui;
using telviRio.integrator.wapro.gui;

namespace telviRio
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string env = args.Length > 0 ? args[0] : null;

            if (args.Length == 3 && (args[1] == "import" || args[1] == "export"))
            {
                try
                {
                    if (args[1] == "import")
                        new WaproGuiController(env).RunK24ImportSequence(args[2]);
                    else
                        new WaproGuiController(env).RunK24ExportSequence(args[2]);
                }
                catch (Exception e)
                {
                    new CriticalErrorForm(e).ShowDialog();
                    Environment.ExitCode = 1;
                }
                return;
            }

            // Under Mono the quit message of Application.Exit (FinalizeReportSequence) can be lost
            // together with the closed panel, which would leave the process running without a window.
            Application.Idle += (sender, e) =>
            {
                if (Application.OpenForms.Count == 0)
                    Environment.Exit(Environment.ExitCode);
            };
            IntegrationWindow.ShowIntegrationPanel(IntegrationActions(env));
        }

        /// <summary>
        /// The panel's actions: one per ERP, each starting its wizard for the environment.
        /// </summary>
        public static Dictionary<string, Action> IntegrationActions(string env)
        {
            return new Dictionary<string, Action>
            {
                { "Optima", () => new OptimaGuiController(env).Start() },
                { "Wapro", () => new WaproGuiController(env).Start() }
            };
        }
    }
}
