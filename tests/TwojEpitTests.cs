/*
 * Runs solveTra's TwojEpit jobs as mono child processes, each in a new temporary working folder,
 * so its relative result file "wynik.txt" lands there. The socket tests connect over loopback,
 * send the request XML and collect the JSON progress lines, each ending in "|||||", then check the
 * exit code and the result file. One test runs TwojEpit.Start on a thread in this process to read
 * a parsed field afterwards. The mock test places its file under a literal Windows-style name in
 * the working folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

// solveTra's e-PIT jobs (S7-S10), each run as solveTra.exe under mono in a child process (its end paths call Environment.Exit).
public class TwojEpitTests
{
    /// <summary>
    /// libc symlink creates a link whose name holds backslashes and a colon as plain characters.
    /// </summary>
    [DllImport("libc")] static extern int symlink(string target, string linkPath);

    static Process Run(string dir, params string[] args)
    {
        // CodeBase gives the file URI of the assembly holding TwojEpit; LocalPath turns it into a
        // path mono can run.
        string exe = new Uri(typeof(telviRio.TwojEpit).Assembly.CodeBase).LocalPath;
        // Every argument is quoted and the working folder is dir, so "wynik.txt" is written into
        // it.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"")
        { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
        return Process.Start(psi);
    }

    static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "epit_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Port 0 asks the system for a free port, which is released so the child can bind it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Sends the XML that TwojEpit.Start reads and collects the answer until `until` appears or the server closes.
    static string Exchange(int port, string xml, string until)
    {
        var client = new TcpClient();
        // The child may not listen yet, so a refused connect is retried every 200 ms; after about
        // 100 retries, some 20 s, the error is rethrown.
        for (int i = 0; !client.Connected; i++)
        {
            try { client.Connect(IPAddress.Loopback, port); }
            catch (SocketException) { if (i > 100) throw; Thread.Sleep(200); }
        }
        var stream = client.GetStream();
        // A read waiting longer than 20 s throws an IOException, which ends the collection below.
        stream.ReadTimeout = 20000;
        // "$" is appended after the XML before sending.
        byte[] data = Encoding.UTF8.GetBytes(xml + "$");
        stream.Write(data, 0, data.Length);
        var answer = new StringBuilder();
        var buffer = new byte[65536];
        try
        {
            int n;
            // Reads until the text holds until or Read returns 0 because the server closed the
            // connection.
            while (!answer.ToString().Contains(until) && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                answer.Append(Encoding.UTF8.GetString(buffer, 0, n));
        }
        catch (IOException) { }
        client.Close();
        return answer.ToString();
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1500)] // the port is still held (as by an earlier run) when the server first tries it
    public void SocketServer_AnswersProgressOfTheSiteFlow(int portHeldMs)
    {
        int port = FreePort();
        var held = new TcpListener(IPAddress.Loopback, port);
        // For 1500 the port is held while the child starts and released after the sleep, so the
        // server's first bind fails and it must try again.
        if (portHeldMs > 0) held.Start();
        var p = Run(NewDir(), "start_socket_server", "wynik.txt", port.ToString());
        Thread.Sleep(portHeldMs);
        held.Stop();
        try
        {
            // The spouse's NIPPESEL is the text "null"; reading stops once "10%" arrives.
            string answer = Exchange(port, "<data><podatnikInput><NIPPESEL>85010112345</NIPPESEL><dataUrodzenia>01.01.1985</dataUrodzenia>"
                + "<kwotaPoprzedniRok>50000,00</kwotaPoprzedniRok><kwotaAktualnyRok>52000,00</kwotaAktualnyRok><kwotaNadplatyZaplaty>120,00</kwotaNadplatyZaplaty>"
                + "</podatnikInput><malzonekInput><NIPPESEL>null</NIPPESEL></malzonekInput></data>", "10%");
            Assert.Contains("{\"type\":\"msg\",\"value\":\"Wczytywanie danych z portalu podatki.gov.pl 10%\",\"status\":0}|||||", answer);
        }
        finally { if (!p.HasExited) p.Kill(); p.WaitForExit(); }
    }

    [Fact]
    public void SocketServer_TakesTheSpouseZeroAmountAsNoAmount()
    {
        int port = FreePort();
        // Built from a parser set to start_socket_server on the free port, without a form.
        var epit = new telviRio.TwojEpit(new solvetra.ParamsParser.TwojEpitParser { type = "start_socket_server", port = port });
        // run in this process without its form: Start reads the request, answers 10% and then stops at the form's missing timer
        var server = new Thread(() => { try { epit.Start(); } catch (NullReferenceException) { } });
        server.Start();
        // The spouse's amount is sent as "0".
        Exchange(port, "<data><podatnikInput><NIPPESEL>85010112345</NIPPESEL></podatnikInput>"
            + "<malzonekInput><NIPPESEL>90020254321</NIPPESEL><kwotaNadplatyZaplaty>0</kwotaNadplatyZaplaty></malzonekInput></data>", "10%");
        Assert.True(server.Join(20000));
        epit.Dispose();
        // The spouse's "0" is stored as "0,00".
        Assert.Equal("0,00", epit.kwotaNadplatyZaplatyM);
    }

    [Fact]
    public void SocketServer_WithoutNipPesel_Answers401AndWritesResult()
    {
        string dir = NewDir();
        int port = FreePort();
        var p = Run(dir, "start_socket_server", "wynik.txt", port.ToString());
        // Without NIPPESEL the server answers 401, writes the same line to wynik.txt and exits
        // with code 0.
        string answer = Exchange(port, "<data><podatnikInput><dataUrodzenia>01.01.1985</dataUrodzenia></podatnikInput><malzonekInput/></data>", "401");
        bool ended = p.WaitForExit(20000);
        if (!ended) p.Kill();
        Assert.True(ended);
        string expected = "{\"type\":\"err\",\"value\":\"Nie podano numeru NIP/PESEL\",\"status\":401}|||||";
        Assert.Contains(expected, answer);
        Assert.Equal(0, p.ExitCode);
        Assert.Contains(expected, File.ReadAllText(Path.Combine(dir, "wynik.txt")));
    }

    [Theory]
    [InlineData("epit_mock", "1", "{\"type\":\"err\",\"value\":\"Nie podano numeru NIP/PESEL\",\"status\":401}|||||")]
    [InlineData("start_socket_server_mock", "4", "{\"type\":\"warning\",\"value\":\"WARNING\",\"status\":200}|||||\r\n"
        + "{\"type\":\"msg\",\"value\":\"Wczytywanie danych z portalu podatki.gov.pl 100%\",\"status\":0}|||||\r\n{\"type\":\"err\",\"value\":\"Nie udało się wczytać danych NIP/PESEL\",\"status\":400}|||||")]
    [InlineData("epit_mock", "<Deklaracja>x</Deklaracja>", "<Deklaracja>x</Deklaracja>|||||")]
    public void Mock_AnswersFromTheMockFile(string command, string mock, string expected)
    {
        // c:\temp\mock.txt in the working folder: Mono maps it to c:/temp/mock.txt for reading, but File.Exists takes the name as it is
        string dir = NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "c:", "temp"));
        File.WriteAllText(Path.Combine(dir, "c:", "temp", "mock.txt"), mock);
        // The link carries the exact backslash name File.Exists checks and points at the file
        // created above.
        symlink("c:/temp/mock.txt", dir + "/c:\\temp\\mock.txt");
        int port = FreePort();
        var p = Run(dir, command, "wynik.txt", port.ToString());
        if (command.StartsWith("start_socket_server")) // its client is answered on the socket, after sending its input
            Assert.Equal(expected.Replace("\r\n", ""), Exchange(port, "<data><podatnikInput><NIPPESEL>6751234567</NIPPESEL></podatnikInput><malzonekInput/></data>", "\"status\":400}"));
        bool ended = p.WaitForExit(20000);
        if (!ended) p.Kill();
        Assert.True(ended);
        Assert.Equal(0, p.ExitCode);
        // In the result file every line, the last one included, ends with CRLF.
        Assert.Equal(expected + "\r\n", File.ReadAllText(Path.Combine(dir, "wynik.txt")));
    }

    [Theory]
    [InlineData("epit", "wynik.txt", "1", "85010112345", "01.01.1985", "50000,00", "52000,00", "120,00", "1", "90020254321", "02.02.1990", "30000,00", "31000,00", "0,00")]
    [InlineData("browser", "wynik.txt")]
    public void EpitAndBrowser_OpenTheFormAndStartTheSiteFlow(params string[] args)
    {
        var p = Run(NewDir(), args);
        // The timer kills the child after 30 s, so a child that never reaches 10% cannot block the
        // test.
        using (new Timer(_ => { try { p.Kill(); } catch (Exception) { } }, null, 30000, Timeout.Infinite))
        try
        {
            string line;
            // Skips output lines until one starts with "Progress: 10 "; null means the child ended
            // without printing it.
            while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("Progress: 10 "))
                ;
            Assert.NotNull(line);
        }
        finally { if (!p.HasExited) p.Kill(); p.WaitForExit(); }
    }
}
