/*
 * Tests solveTra's letter, e-ZUS and e-Płatnik jobs, its file helpers, settings and radio dialog.
 * Jobs are run as mono child processes, giving their exit code, output and result file; a native
 * window of the child is closed through X11 ClientMessage events. Dialogs shown in this process
 * are answered by WinForms timers started before the call that shows them. Each test gets its own
 * temporary folder, and Dispose clears the static result path and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using solvetra;
using solvetra.classes.FileOperation;
using solvetra.classes.WelteTix;
using solvetra.ParamsParser;
using solvetra.WebActivity;
using solvetra.WelteTix;
using Xunit;

// S3 pismo_ogolne, S4 pismo_ogolne_new, S5 e-ZUS, S6 e-Płatnik. Paths that end in Environment.Exit run as solveTra.exe child processes.
public class ScriptureZusTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a new folder, so result files never collide between tests.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "szus-" + Guid.NewGuid().ToString("N"));

    public ScriptureZusTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        // ResultFilePath is static, so without this reset it would still point into the folder
        // deleted on the next line.
        LogWriter.ResultFilePath = "";
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Base64 of the UTF-8 bytes: "x" becomes "eA==".
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    static (int code, string output) Run(params string[] args) => RunUntil(null, args);

    // Runs solveTra.exe; `act` is tried every 200 ms while it runs, until it returns true.
    static (int code, string output) RunUntil(Func<bool> act, params string[] args)
    {
        // Runs the assembly holding EzusWebview under mono; each argument is wrapped in double
        // quotes, so empty strings and paths with spaces stay single arguments.
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { typeof(EzusWebview).Assembly.Location }.Concat(args).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Makes Mono accept backslashes and ignore case in file paths.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = Process.Start(psi))
        {
            // Both pipes are drained from the start, so the child never blocks on a full pipe
            // while the test waits for it.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            // Empty loop: while the child runs, act is tried after each 200 ms wait, and the loop
            // stops once act returns true or the child exits.
            while (act != null && !p.WaitForExit(200) && !act()) { }
            // After that the child gets up to 60 s; a hung child is killed, and the final
            // WaitForExit lets its exit code be read.
            if (!p.WaitForExit(60000))
                p.Kill();
            p.WaitForExit();
            // Standard error is appended after standard output, so tests search the combined text.
            return (p.ExitCode, stdout.Result + stderr.Result);
        }
    }

    /// <summary>
    /// X11 calls reach windows of the child process, which this process's Application.OpenForms
    /// cannot list.
    /// </summary>
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr display, IntPtr w, out IntPtr name);
    [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr w, bool propagate, IntPtr mask, long[] xevent);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

    // Closes another program's window whose title starts with `title`, as its close button does (WM_DELETE_WINDOW).
    static bool CloseWindow(string title)
    {
        // A zero name opens the display given by the DISPLAY variable.
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        try
        {
            // Only direct children of the root window are searched; children points at count
            // window ids.
            XQueryTree(display, XDefaultRootWindow(display), out _, out _, out IntPtr children, out int count);
            for (int i = 0; i < count; i++)
            {
                IntPtr w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                // XFetchName returns 0 for a window without a name; StartsWith lets a prefix such
                // as "Podpisywanie za" match the full title.
                if (XFetchName(display, w, out IntPtr name) == 0 || !Marshal.PtrToStringAnsi(name).StartsWith(title))
                    continue;
                // An XClientMessageEvent as 24 longs (192 bytes on 64-bit): [0] type, [4] window,
                // [5] message type WM_PROTOCOLS, [6] format 32, [7] first data long
                // WM_DELETE_WINDOW.
                var clientMessage = new long[24];
                clientMessage[0] = 33; // ClientMessage
                clientMessage[4] = (long)w;
                clientMessage[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
                clientMessage[6] = 32;
                clientMessage[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
                // A zero event mask sends the event to the client that created the window; only
                // the first matching window is closed.
                XSendEvent(display, w, false, IntPtr.Zero, clientMessage);
                return true;
            }
            return false;
        }
        finally
        {
            // XCloseDisplay performs a final sync, so the event sent above is flushed before the
            // connection closes.
            XCloseDisplay(display);
        }
    }

    // Acts on the dialog titled `title` once it is open (the modal loop runs the timer).
    static System.Windows.Forms.Timer OnDialog(string title, Action<Form> act)
    {
        // Polls every 200 ms for a visible form whose title equals title exactly.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (form == null) return;
            // Stopped before act runs, so act runs once even if the dialog stays open for a while.
            timer.Stop();
            act(form);
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// The form must hold exactly one GroupBox with exactly one checked RadioButton; Single throws
    /// otherwise.
    /// </summary>
    static RadioButton Checked(Form form) =>
        form.Controls.OfType<GroupBox>().Single().Controls.OfType<RadioButton>().Single(r => r.Checked);

    [Fact]
    public void S3_PismoOgolne_AsksForNewerVersion_Code101()
    {
        string result = Path.Combine(dir, "s3.txt");
        var run = Run("pismo_ogolne", result, "jan", B64("x"), "/us/skrytka", B64("Urząd"), "wniosek", "", B64("T"), B64("D"), dir);
        // The old letter command ends with exit code 101 and writes the request to install the
        // newest fillup version.
        Assert.Equal(101, run.code);
        Assert.Equal("Prosimy zainstalować najnowszą wersję fillup", File.ReadAllText(result));
    }

    [Fact]
    public void S4_PismoOgolneNew_SigningChoiceClosed_EndsWithStatus100()
    {
        string attachments = Path.Combine(dir, "zal");
        Directory.CreateDirectory(attachments);
        // One PDF and one other file, so the attachment folder holds both kinds.
        File.WriteAllText(Path.Combine(attachments, "a.pdf"), "%PDF-1.4");
        File.WriteAllText(Path.Combine(attachments, "b.txt"), "x");
        string result = Path.Combine(dir, "s4.txt");

        // Once the signing window opens it is closed through its close button; the job then ends
        // with exit code 0 and writes status 100 as JSON.
        var run = RunUntil(() => CloseWindow("Podpisywanie za"), "pismo_ogolne_new", result, "jan", B64("x"), "/us/skrytka", B64("Urząd"), "wniosek", "", B64("T"), B64("D"), attachments);
        Assert.Equal(0, run.code);
        Assert.Equal("{\"status\":100,\"value\":\"Operacja została przerwana przez użytkownika\",\"type\":\"err\"}", File.ReadAllText(result));
    }

    [Fact]
    public void S4_PismoOgolneNew_NoAttachments_OpensFormPageWithPlainQuery_UnreachableEndsInStatus400()
    {
        string result = Path.Combine(dir, "s4.txt");
        // The folder "brak" does not exist, so there are no attachments; the form page URL with
        // the plain query cannot be loaded, and status 400 names it.
        var run = Run("pismo_ogolne_new", result, "jan", B64("x"), "/us/skrytka", B64("Urząd"), "wniosek", "", B64("T"), B64("D"), Path.Combine(dir, "brak"));
        Assert.Equal(0, run.code);
        Assert.Equal("{\"status\":400,\"value\":\"Nie ma połączenia z internetem w Edge dla strony: https://moj.gov.pl/pismo-ogolne/usluga-online/pages/xf/create.do?xFormsAppName=PismoOgolneDoPodmiotuPublicznego&xFormsFormName=Wniosek&xFormsOrigin=EXTERNAL. Prosimy włączyć internet i spróbować ponownie\",\"type\":\"err\"}", File.ReadAllText(result));
    }

    // The letter's texts go into the hand-built form JSON, which only the server's answers reach, so its escape is called directly.
    [Fact]
    public void PismoOgolne_MultiLineLetterText_EscapedForJson()
    {
        // The letter is built with null and disposed afterwards; EscapeJson is a private instance
        // method, so it is reached by reflection.
        using (var letter = new GeneralScripture2(null))
        {
            var escape = typeof(GeneralScripture2).GetMethod("EscapeJson", BindingFlags.NonPublic | BindingFlags.Instance);
            // CR LF become \r\n, the tab \t, the quotes \" and the backslash \\.
            Assert.Equal("Wiersz 1\\r\\nWiersz 2\\t\\\"C:\\\\pisma\\\"", escape.Invoke(letter, new object[] { "Wiersz 1\r\nWiersz 2\t\"C:\\pisma\"" }));
        }
    }

    [Fact]
    public void HasWritePermissionOnFile_FileNoUserMayWrite_False()
    {
        Assert.False(WebOperations.HasWritePermissionOnFile("/proc/sys/kernel/ostype")); // not writable even by root
    }

    [Fact]
    public async System.Threading.Tasks.Task ReadRequest_WithoutBrowser_ReturnsServerAnswer()
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once so
        // HttpListener can take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        using (var server = new HttpListener())
        {
            server.Prefixes.Add(url);
            server.Start();
            // Answers a single request with {"items":[]} and closes the response; the task is
            // discarded.
            _ = server.GetContextAsync().ContinueWith(t =>
            {
                byte[] body = Encoding.UTF8.GetBytes("{\"items\":[]}");
                t.Result.Response.OutputStream.Write(body, 0, body.Length);
                t.Result.Response.Close();
            });
            // The prefix covers the whole root, so the path and query reach the listener unchanged
            // and only the body is compared.
            Assert.Equal("{\"items\":[]}", await new GeneralFunctions2().readRequest(url + "departments?term=x", "application/json"));
        }
    }

    [Fact]
    public void S5_EZus_StartsOnZusLoginPage_UnreachableEndsInError()
    {
        string result = Path.Combine(dir, "s5.txt");
        var run = Run("e-ZUS", result, Path.Combine(dir, "dra.xml"), "jan", B64("x"), dir);
        // e-ZUS ends with exit code 1 and writes that the ZUS login page could not be loaded.
        Assert.Equal(1, run.code);
        Assert.Equal("Nie udało się wczytać strony https://www.zus.pl/portal/logowanie.npi", File.ReadAllText(result));
    }

    [Fact]
    public void S6_EPlatnik_MissingResultFolderOnlyReported_StillEndsInError()
    {
        // The result file lies in a missing folder, so its write fails; both messages appear on
        // the output and the exit code is still 1.
        var run = Run("e-Płatnik", Path.Combine(dir, "brak", "s6.txt"), Path.Combine(dir, "kedu.xml"), "", "");
        Assert.Equal(1, run.code);
        Assert.Contains("Nie udało się zapisać pliku wyniku", run.output);
        Assert.Contains("Nie udało się wczytać strony https://www.zus.pl/portal/logowanie.npi", run.output);
    }

    [Fact]
    public void FormRadioBox_ReturnsCheckedValue_PreselectsCurrentOrFirst_NullOnCancel()
    {
        var items = new List<RadioItem> { new RadioItem("a", "A"), new RadioItem("b", "B") };
        string current = null;
        var box = new MessageBoxRadio();

        // Current value "b" is preselected; accepting returns the checked item's Tag, which is the
        // first argument of RadioItem.
        OnDialog("T", f => { current = (string)Checked(f).Tag; ((Button)f.AcceptButton).PerformClick(); });
        Assert.Equal("b", box.FormRadioBox("T", "opis", items, "Wybierz", "b", "tekst"));
        Assert.Equal("b", current);

        OnDialog("T", f => ((Button)f.AcceptButton).PerformClick());
        // With an empty current value the first item, "a", is preselected and returned.
        Assert.Equal("a", box.FormRadioBox("T", "opis", items, "Wybierz", "", "tekst"));

        OnDialog("T", f => ((Button)f.CancelButton).PerformClick());
        // Cancelling returns null even though "a" was preselected.
        Assert.Null(box.FormRadioBox("T", "opis", items, "Wybierz", "a", "tekst"));
    }

    [Fact]
    public void AttachmentSignMethod_SavedSetting_IsReadBackFromDisk()
    {
        var settings = solvetra.Properties.Settings.Default;
        string before = settings.AttachmentSignMethod;
        settings.AttachmentSignMethod = AttachmentSignMethods.Kwalifikowany;
        settings.Save();
        // A new Settings instance reads the saved user file, not the values held in memory by
        // Default.
        Assert.Equal(AttachmentSignMethods.Kwalifikowany, new solvetra.Properties.Settings().AttachmentSignMethod);
        // The original value is written back, so the test leaves the saved settings as it found
        // them.
        settings.AttachmentSignMethod = before;
        settings.Save();
    }

    [Fact]
    public void FileHelper_SplitsPdfFromOtherFiles_MissingFolderIsEmpty()
    {
        File.WriteAllText(Path.Combine(dir, "a.pdf"), "");
        File.WriteAllText(Path.Combine(dir, "c.txt"), "");
        File.WriteAllText(Path.Combine(dir, "skan.pdf.txt"), "");

        // skan.pdf.txt ends in .txt, so only a.pdf counts as a PDF.
        Assert.Equal(new[] { "a.pdf" }, FileHelper.GetPdfFilesFromDirectory(dir).Select(Path.GetFileName));
        Assert.Equal(new[] { "c.txt", "skan.pdf.txt" }, FileHelper.GetNonPdfFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        // Pattern *.pdf, separator "\n" and prefix " -"; a single match yields " -a.pdf" with no
        // separator.
        Assert.Equal(" -a.pdf", FileHelper.GetFileNamesFromDirectory(dir, "*.pdf", "\n", " -"));
        // A missing folder gives an empty result rather than an exception.
        Assert.Empty(FileHelper.GetPdfFilesFromDirectory(Path.Combine(dir, "brak")));
    }

    [Fact]
    public async System.Threading.Tasks.Task ExternalProcessRunner_RunsSolveTraFromItsFolder_ReturnsExitCodeAndStderr()
    {
        // old_test names no project solveTra knows, so it exits with code 1 and the error arrives
        // on standard error.
        var response = await new ExternalProcessRunner().RunProcess("solveTra.exe", "old_test signpdf \"\" \"\" \"" + dir + "\" \"pdfsha256\"");
        Assert.Equal(1, response.ExitCode);
        Assert.Contains("ERROR: cannot find requested project", response.Error);
    }
}
