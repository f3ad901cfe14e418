/*
 * Drives an embedded login flow by reacting to each completed navigation. It inspects the current
 * URL and then fills in credentials, clicks page buttons, moves to another login URL, or calls
 * ShowBrowser(false) so the user can continue by hand. The boolean fields remember steps already
 * taken, so repeated navigation events do not click or submit twice. HandleLoginSteps needs the
 * form's CoreWebView2 to exist already. The URL checks run in order on every event, so one URL can
 * match more than one block.
 */
using System;
using solvetra.ParamsParser;
using solvetra.WebActivity.LoginService;
using solvetra.classes.AppClasses;


namespace solvetra.WebActivity.LoginService
{
    public class StandardLogin
    {
        private IParser _parser;
        private bool _startLogin = false;
       
        private bool _redirectToMobywatel = false;
        private bool _mObywatelAuth = false;
        private bool _publicityReminderClick = false;
        private WebviewProgressForm _webviewProgressForm;

        public StandardLogin(WebviewProgressForm webviewProgressForm, IParser ParamsParser)
        {
            _webviewProgressForm = webviewProgressForm;
            _parser = ParamsParser;
            // True only when both login and password were supplied on the command line.
            _mObywatelAuth = !String.IsNullOrEmpty(_parser.epuapLogin) && !String.IsNullOrEmpty(_parser.epuapPass);
        }
        

        public void HandleLoginSteps()
        {
            // Each call adds another handler, so calling this twice would run every step twice per
            // navigation.
            _webviewProgressForm.webView2.CoreWebView2.NavigationCompleted += CheckUrl;
        }


        private async void CheckUrl(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            string absoluteUri = _webviewProgressForm.webView.Source;

            // Without both credentials the user is left to log in manually; with them, the flow is
            // sent to a different login URL instead.
            if (absoluteUri.IndexOf("https://www.zus.pl/portal/logowanie.npi") > -1)
            {
                if (!_mObywatelAuth)
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
                else
                {
                    _webviewProgressForm.webView.Navigate("https://www.zus.pl/portal/riu/logowanie-wezlem-krajowym.npi");
                }
            }

            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/pages/publicity") > -1 && !_publicityReminderClick)
            {
                // Set before the await, so navigations that finish during the wait cannot click
                // the button again.
                _publicityReminderClick = true;
                // The colon in the id is escaped for CSS selector syntax, while clickElementById
                // below takes the plain id.
                if (await _webviewProgressForm.webViewTools.waitForElement("#form\\\\:remindLaterBtn", 500, 5))
                {
                    _webviewProgressForm.webViewTools.clickElementById("form:remindLaterBtn");
                }
                else if (!_webviewProgressForm.isShown)
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
            }

            // The ssot= check comes first, so the else-if below only sees login URLs without it.
            if (absoluteUri.IndexOf("https://login.gov.pl/login/login?ssot=") > -1)
            {
                if (!String.IsNullOrEmpty(_parser.epuapLogin))
                {
                    _webviewProgressForm.webViewTools.clickElementById("go-pz");
                }
                else
                {
                    _webviewProgressForm.ShowBrowser(false);
                }
            }
            else if(absoluteUri.IndexOf("https://login.gov.pl/login/login") > -1 && _mObywatelAuth && !_redirectToMobywatel)
            {
                // Set once, so the click on the element with id 'Profil Zaufany' happens at most
                // once per run.
                _redirectToMobywatel = true;
                _webviewProgressForm.webView.ExecuteScriptAsync("document.getElementById('Profil Zaufany').click()");
            }


            if (absoluteUri.IndexOf("https://pz.gov.pl/dt/login/login") > -1)
            {
                _webviewProgressForm.Title = "Logowanie";
                bool existErrors = await _webviewProgressForm.webViewTools.elementByIdExist("nFormsErrorMessage");
                bool userHasAuthData = !String.IsNullOrEmpty(_parser.epuapLogin) && !String.IsNullOrEmpty(_parser.epuapPass);
                bool pzPopupOpen = await _webviewProgressForm.webViewTools.elementExist("#popup div");

                // Submits only on the first visit, and only with credentials, no error message and
                // no popup. The button click is delayed one second inside the page.
                if (!existErrors && !_startLogin && userHasAuthData && !pzPopupOpen)
                {
                    _startLogin = true;
                    _webviewProgressForm.webViewTools.setValueElementById("loginForm:login", _parser.epuapLogin);
                    _webviewProgressForm.webViewTools.setValueElementById("loginForm:hasło", _parser.epuapPass);
                    await _webviewProgressForm.webView.ExecuteScriptAsync("setTimeout(function(){document.getElementById('loginForm:loginButton').click();},1000);");
                }
                else if (existErrors || !_startLogin || pzPopupOpen)
                {
                    // For example, missing credentials leave _startLogin false and reach this
                    // call. A reload after a submit with no errors or popup matches neither branch
                    // and waits for the next navigation.
                    _webviewProgressForm.ShowBrowser(false);
                }
            }
        }
    }
}
