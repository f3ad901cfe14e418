/*
 * Contract for an object that reports a single type string.
 */
namespace solvetra.BrowserDetect.Os
{
    public interface IOs
    {
        string type();
    }
}
