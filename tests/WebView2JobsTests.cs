/*
 * Runs the install_webview2 and pz_sign jobs by launching the built assembly under mono as a child
 * process, then checks its exit code, combined stdout and stderr, and the result file it writes.
 * Each test gets a fresh temp folder, created in the constructor and deleted in Dispose. The
 * argument test instead calls Parser.Start in-process and inspects the parsed fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using solvetra;
using solvetra.ParamsParser;
using Xunit;

// S1 install_webview2 and S2 pz_sign. Both end in Environment.Exit, so the jobs run as solveTra.exe child processes.
public class WebView2JobsTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test its own folder, since xUnit builds a new instance per test.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "wv2test-" + Guid.NewGuid().ToString("N"));

    public WebView2JobsTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        // Parser.Start sets this static in-process, so it is reset before the folder it points
        // into is deleted.
        LogWriter.ResultFilePath = "";
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Passwords travel as base64 of UTF-8 bytes, so "Hasło" decodes back with its non-ASCII letter
    /// intact.
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    static (int code, string output) Run(params string[] args)
    {
        // The assembly path comes first, and every argument is quoted so paths with spaces stay
        // whole.
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { typeof(FileSignWebview).Assembly.Location }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = Process.Start(psi))
        {
            // Both streams are drained before waiting, so a full pipe cannot stall the child.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(60000))
                p.Kill();
            // After a possible Kill, this second wait makes ExitCode readable.
            p.WaitForExit();
            return (p.ExitCode, stdout.Result + stderr.Result);
        }
    }

    [Fact]
    public void S1_InstallWebView2_FindsRuntime_ResultOk_AndMissingResultFolderIsOnlyReported()
    {
        string result = Path.Combine(dir, "s1.txt");
        Assert.Equal(0, Run("install_webview2", result).code);
        Assert.Equal("OK", File.ReadAllText(result));

        // The result folder does not exist, yet the exit code stays 0 and the failure appears only
        // in the output.
        var missing = Run("install_webview2", Path.Combine(dir, "missing", "s1.txt"));
        Assert.Equal(0, missing.code);
        Assert.Contains("Nie udało się zapisać pliku wyniku", missing.output);
    }

    [Fact]
    public void S2_PzSign_OldTestForm_UploadsOnFirstPage_EndsInItsError()
    {
        string result = Path.Combine(dir, "s2.txt");
        string file = Path.Combine(dir, "umowa.pdf");
        File.WriteAllText(file, "%PDF-1.4\n%%EOF\n");

        var run = Run("old_test", "pz_sign", result, file, "jan.kowalski", B64("Haslo123!"));
        Assert.Equal(0, run.code);
        Assert.Contains("Progress: 20 Załadowanie pliku", run.output);
        Assert.Equal("Błąd przy załadowaniu pliku", File.ReadAllText(result));
    }

    [Fact]
    public void PzSignArguments_OptionalOnesParsed_BadPasswordBase64Throws()
    {
        string result = Path.Combine(dir, "r.txt");
        // Arguments after the password are optional: browser, query-style browser parameters and
        // log directory.
        var app = (FileSignWebview)Parser.Start(new[] { "pz_sign", result, "a.pdf", "jan", B64("Hasło"), "edge", "a=1&b=x y", "logs" });
        using (app)
        {
            Assert.Equal(result, LogWriter.ResultFilePath);
            Assert.Equal("a.pdf", app.paramsParser.filePath);
            Assert.Equal("Hasło", app.paramsParser.epuapPass);
            Assert.Equal("edge", app.paramsParser.browser);
            Assert.Equal("x y", app.paramsParser.browserParams["b"]);
            Assert.Equal("logs", app.paramsParser.logDirectory);
        }
        Assert.Throws<FormatException>(() => Parser.Start(new[] { "pz_sign", result, "a.pdf", "jan", "nie-base64!" }));
    }
}
