using System.Drawing;

namespace solvetra
{
    // The icons' art is not in the sources: both are a blank placeholder icon (Resources/blank.ico).
    internal static class Resource1
    {
        internal static Icon solvetra => new Icon(typeof(Resource1).Assembly.GetManifestResourceStream("solvetra.blank.ico"));
        internal static Icon solveTraIcon => solvetra;
    }
}
