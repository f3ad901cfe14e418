/*
 * Gives fixed string codes for three attachment signing methods as read-only static properties
 * that return constant literals.
 */
namespace solvetra.classes.WelteTix
{
    public static class AttachmentSignMethods
    {
        public static string BezPodpisu
        {
            get
            {
                return "bez_podpisu";
            }
        }
        public static string Kwalifikowany
        {
            get
            {
                return "kwalifikowany";
            }
        }
        public static string ProfilZaufany
        {
            get
            {
                return "profil_zaufany";
            }
        }
    }
}
