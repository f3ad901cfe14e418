/*
 * Reads only the result-file path at index 1 for the install_webview2 project and needs two
 * arguments. An empty value keeps LogWriter's current path, and a shorter list is only logged.
 */
namespace solvetra.ParamsParser
{
    public class InstallWebView2Parser : AbstractParser
    {
        protected int argumentsExpectedCount { get; private set; } = 2;

        public string filePath { get; protected set; } = "";

        override public void parse(string[] args)
        {
            if (args.Length >= this.argumentsExpectedCount)
            {
                int currentArgIndex = 1;
                if (args[currentArgIndex] != "")
                {
                    LogWriter.ResultFilePath = args[currentArgIndex];
                }
            }
            else
            {
                new LogWriter("argumentsExpectedCount should run with parameters count: " + this.argumentsExpectedCount + ", parameters received: " + args.Length, false);
            }
        }
    }
}
