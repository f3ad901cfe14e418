/*
 * Shows a dismissible banner at the top of a page in a WebView2. It builds one JavaScript snippet
 * that creates a logo image, a close button and a div with id AlertInfoMessage, then prepends the
 * logo to the div and appends the button. Returns false only if building or dispatching the script
 * throws.
 */
using Microsoft.Web.WebView2.WinForms;
using System;

namespace solvetra.WebActivity.AlertService
{
    public class TextAlert2
    {
        /// <summary>
        /// The close button runs this script; it removes the banner by id and does nothing once the
        /// banner is gone.
        /// </summary>
        private string AlertDeleteScript = "if (document.getElementById('AlertInfoMessage')) { document.getElementById('AlertInfoMessage').remove(); }";

        public bool Alert(WebView2 driver, string message)
        {
            try
            {
                string closeButtonStyle = "float: right;padding-right: 10px;position: relative;top: -20px;cursor: pointer;";
                string closeButton = "var closeButton = document.createElement('div'); closeButton.style.cssText = '"+ closeButtonStyle + "'; closeButton.innerHTML = 'x'; closeButton.onclick=function() { " + AlertDeleteScript + " };";

                string logoHtmlStyle = "width: 120px; margin-right: 20px; vertical-align: text-top;";
                string logoHtml = "var logoHtml = document.createElement('img');  logoHtml.style.cssText = '" + logoHtmlStyle + "'; logoHtml.src = 'https://www.vendor.example/cms/img/logo.png';";
                
                string alertStyle = "position: absolute; top: 0; left: 0; width: 100%; padding: 20px 0; background-color: #8EBB13; z-index: 960; color: #fff; font-weight: bold; text-align: center; font-size: 24px;";

                // JavaScriptStringEncode escapes quotes and line breaks, so the message cannot end
                // the single-quoted literal early. The returned task is not awaited, so script
                // errors in the page never reach the catch below.
                driver.ExecuteScriptAsync(closeButton + logoHtml + "var elem = document.createElement('div'); elem.id='AlertInfoMessage'; elem.style.cssText = '" + alertStyle + "'; elem.innerHTML = '" + System.Web.HttpUtility.JavaScriptStringEncode(message) + "'; elem.prepend(logoHtml); elem.appendChild(closeButton); document.body.appendChild(elem);");
            }
            catch (Exception e)
            {
                new LogWriter(e + "{0} Exception caught.", false);
                return false;
            }
            
            return true;
        }
    }
}
