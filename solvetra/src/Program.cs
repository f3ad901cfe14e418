/*
 * Strips a leading old_test argument and starts the project Parser.Start returns, if any. An
 * exception prints its message and exits with code 1.
 */
using System;
using System.Linq;
using solvetra.ParamsParser;

namespace solvetra
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "old_test")
                args = args.Skip(1).ToArray();
            try
            {
                Parser.Start(args)?.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.Exit(1);
            }
        }
    }
}
