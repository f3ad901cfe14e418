/*
 * Drives a page in a WebView2 by running JavaScript strings. It reads or assigns element values by
 * id, fires input events so the page's scripts notice changes, and polls for elements or text.
 * ExecuteScriptAsync returns results as JSON text. unescape turns a JSON string back into plain
 * text and maps JSON null to C# null. The polling methods repeat a script with a fixed delay until
 * a try limit is reached.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace solvetra.classes.WelteTix
{
    public class WebViewTools
    {
        /// <summary>
        /// Captured once in the constructor. A WebViewTools built before the core exists holds null
        /// here.
        /// </summary>
        private CoreWebView2 webView;

        public WebViewTools(WebView2 webView)
        {
            this.webView = webView.CoreWebView2;
        }

        public void clickElementById(String id)
        {
            // The returned task is not awaited, so the click may complete after this method
            // returns.
            getElementById(id, ".click()");
        }

        /// <summary>
        /// The method is async void, so callers cannot await it or observe failures. The steps are
        /// focus, scroll, then assign the value, and finally fire events on all inputs.
        /// </summary>
        public async void setValueElementById(String id, String value)
        {
            await getElementById(id, ".focus()");
            await getElementById(id, ".scrollIntoView()");
            // JsonConvert.ToString yields a double-quoted, escaped script literal, and a null
            // value becomes an empty string.
            await getElementById(id, ".value = " + JsonConvert.ToString(value ?? ""));
            refreshInputs();
        }

        /// <summary>
        /// attr is appended to the element expression. For example, ".value" returns the element's
        /// value, and an empty attr evaluates the element itself. Any exception becomes null.
        /// </summary>
        public async Task<String> getElementById(String id, String attr = "")
        {
            String result;
            try
            {
                result = unescape(await webView.ExecuteScriptAsync("document.getElementById('" + id + "')" + attr));
            }
            catch (Exception e)
            {
                result = null;
            }

            return result;
        }

        public String unescape(String s)
        {
            if (s != null)
            {
                // Trim removes every surrounding quote. For example, "\"a\\nb\"" becomes a,
                // newline, b. A page string equal to the word null also maps to null.
                s = Regex.Unescape(s.Trim('"'));
                if (s == "null")
                {
                    s = null;
                }
            }
            return s;
        }
        /// <summary>
        /// Fires non-bubbling, cancelable input, then blur, then change events on every INPUT
        /// element on the page.
        /// </summary>
        public async void refreshInputs()
        {
            await webView.ExecuteScriptAsync("var __inputs = document.getElementsByTagName('INPUT'); for (__i = 0; __i < __inputs.length; __i++) { var event = document.createEvent('Event');event.initEvent('input', false, true);__inputs[__i].dispatchEvent(event);}");
            await webView.ExecuteScriptAsync("var __inputs = document.getElementsByTagName('INPUT'); for (__i = 0; __i < __inputs.length; __i++) { var event = document.createEvent('Event');event.initEvent('blur', false, true);__inputs[__i].dispatchEvent(event);}");
            await webView.ExecuteScriptAsync("var __inputs = document.getElementsByTagName('INPUT'); for (__i = 0; __i < __inputs.length; __i++) { var event = document.createEvent('Event');event.initEvent('change', false, true);__inputs[__i].dispatchEvent(event);}");
        }

        public async Task<bool> elementByIdExist(string elementId)
        {
            String result = await webView.ExecuteScriptAsync("document.getElementById('" + elementId + "') !== null");

            // Only the JSON text true or false parses, and anything else counts as absent.
            if (Boolean.TryParse(result, out bool info))
            {
                return info;
            }
            return false;
        }
        public async Task<bool> elementExist(String querySelector)
        {
            String result = await webView.ExecuteScriptAsync("document.querySelector('" + querySelector + "') !== null");

            if (Boolean.TryParse(result, out bool info))
            {
                return info;
            }
            return false;
        }
        /// <summary>
        /// Checks before delaying. A found element serializes to something other than "null". With
        /// the defaults, up to 15 checks and 15 × 500 ms = 7.5 s of delay.
        /// </summary>
        public async Task<bool> waitForElement(String querySelector, int delay = 500, int tryLimit = 15)
        {
            int tryCount = 0;
            bool success = false;
            do
            {
                tryCount++;
                String result = await webView.ExecuteScriptAsync("document.querySelector('" + querySelector + "')");
                if (result != null && result != "null")
                {
                    success = true;
                }
                else
                {
                    await Task.Delay(delay);
                }
            }
            while (!success && tryCount < tryLimit);

            return success;
        }

        /// <summary>
        /// Delays before each check, so there are up to 20 × 500 ms = 10 s with the defaults. The
        /// check is a plain substring match against the body's innerText.
        /// </summary>
        public async Task<bool> waitForText(String text, int delay = 500, int tryLimit = 20)
        {
            int tryCount = 0;
            bool success = false;
            do
            {
                tryCount++;
                await Task.Delay(delay);
                String script = "document.querySelector('body').innerText.indexOf('" + text + "') > -1";
                if (Boolean.TryParse(await webView.ExecuteScriptAsync(script), out bool info))
                {
                    success = info;
                }
                
            }
            while (!success && tryCount < tryLimit);

            return success;
        }
    }
}
