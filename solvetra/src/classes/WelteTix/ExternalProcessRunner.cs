/*
 * Runs an executable resolved against the application's base directory and completes
 * asynchronously when the process exits. The result holds the exit code and, for non-zero exits
 * only, the collected standard-error text. A TaskCompletionSource bridges the Exited event to the
 * awaited task.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace solvetra.classes.WelteTix
{
    public class ExternalProcessRunner
    {
        private bool _processRunning = false;

        public async Task<ExternalProcessResponse> RunProcess(string pathToFile, string arguments)
        {
            _processRunning = true;

            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.Arguments = arguments;
            // Path.Combine returns pathToFile unchanged when it is already absolute.
            processStartInfo.FileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathToFile); // the program's own folder first, as Windows searches it; Mono does not
            processStartInfo.UseShellExecute = false;
            using var proc = new Process();
            proc.StartInfo = processStartInfo;
            proc.EnableRaisingEvents = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;
            string error = "";
            TaskCompletionSource<ExternalProcessResponse> tcs = new TaskCompletionSource<ExternalProcessResponse>();
            proc.ErrorDataReceived += (s, e) =>
            {
                // Lines are joined without separators. The final null Data at end of stream
                // appends nothing.
                error += e.Data;
            };
            proc.Exited += (sender, eventArgs) =>
            {
                proc.WaitForExit(); // lets the error output be read to its end
                ExternalProcessResponse epr = new ExternalProcessResponse() { ExitCode = proc.ExitCode };
                _processRunning = false;
                
                // A zero exit code leaves Error null, even if stderr had output.
                if(proc.ExitCode != 0)
                    epr.Error = error;
                tcs.SetResult(epr);
            };
            proc.Start();
            // Asynchronous error reading can only begin after Start.
            proc.BeginErrorReadLine();
            return await tcs.Task;
        }
    }

    public class ExternalProcessResponse
    {
        public int ExitCode { get; set; }
        public string Error { get; set; }
    }
}
