/*
 * Points a WebView2 progress form at the ZUS login page, runs the standard login steps and then
 * lets the user pick one of the account's roles. InitializeComponent hooks checkUrl to every
 * completed navigation before the login steps begin, and a failed load goes to ThreadAbortFunction
 * with the address. The role step starts on the first portal address without logowanie in it: it
 * hides the browser, reads the roles from elements marked data-role-id and shows them in a dialog.
 * A chosen role writes OK to the result file, logs it, shows the summary and exits the
 * application. No roles, or a cancel, goes to ThreadAbortFunction instead.
 */
using solvetra.classes.AppClasses;
using solvetra.classes.FileOperation;
using solvetra.ParamsParser;
using solvetra.WebActivity;
using solvetra.WebActivity.LoginService;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace solvetra
{
    public class EzusWebview : WebviewProgressForm, IProject
    {
        public EZusParser paramsParser;
        protected string serviceName = "e-ZUS";
        private readonly string SiteUrl = "https://www.zus.pl/portal/logowanie.npi";
        private bool _roleChosen = false;

        public EzusWebview(EZusParser ParamsParser)
        {
            paramsParser = ParamsParser;
            this.sourceUrl = SiteUrl;
        }

        void IProject.Start()
        {
            Init();
        }

        public override bool Start()
        {
            SystemVersion.Show();
            StartPosition = FormStartPosition.CenterScreen;
            Progress(0, "Wczytywanie strony");
            this.Title = serviceName;
            return base.Start();
        }

        protected override async void InitializeComponent()
        {
            base.InitializeComponent();
            await initWebview();
            webView2.CoreWebView2.NavigationCompleted += checkUrl;

            StandardLogin StandardLogin = new StandardLogin(this, paramsParser);
            StandardLogin.HandleLoginSteps();
            this.Title = serviceName;
        }

        private async void checkUrl(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string absoluteUri = webView.Source;

            if (!e.IsSuccess)
            {
                ThreadAbortFunction("Nie udało się wczytać strony " + absoluteUri, true);
                return;
            }

            // after the login the portal of ZUS lets the user choose the role
            if (absoluteUri.IndexOf("https://www.zus.pl/portal/") > -1 && absoluteUri.IndexOf("logowanie") == -1 && !_roleChosen)
            {
                // Set before the first await, so a navigation that completes while the script or
                // the dialog is pending cannot start the role step again.
                _roleChosen = true;
                HideBrowser();
                Progress(50, "Wybór roli");
                // ExecuteScriptAsync gives the result JSON-encoded, so the stringified array
                // arrives as a quoted string and goes through unescape before it is deserialized.
                string rolesJson = webViewTools.unescape(await webView.ExecuteScriptAsync("JSON.stringify(Array.from(document.querySelectorAll('[data-role-id]')).map(function(el){ return { role: el.innerText.trim(), roleId: el.getAttribute('data-role-id') }; }))"));
                List<Role> roles = rolesJson != null ? JsonConvert.DeserializeObject<List<Role>>(rolesJson) : new List<Role>();
                if (roles.Count == 0)
                {
                    ThreadAbortFunction("Nie znaleziono ról użytkownika w " + serviceName, true);
                    return;
                }

                string roleId = new WebActivity.MessageBox().SelectRolesForm(roles);
                if (roleId == null)
                {
                    ThreadAbortFunction("Operacja została przerwana przez użytkownika", true);
                    return;
                }

                Progress(100, "Zakończono");
                LogWriter.ResultFile("OK");
                logWriter.LogWrite("END - " + serviceName + ", rola: " + roleId);
                WebActivity.MessageBox.ShowFinalResultMessage(serviceName, "Wybrana rola: " + roles.Find(r => r.roleId == roleId).role,
                    paramsParser.filePath + Environment.NewLine + FileHelper.GetFileNamesFromDirectory(paramsParser.attachmentsPath, "*", Environment.NewLine, " -"));
                Application.Exit();
            }
        }
    }
}
