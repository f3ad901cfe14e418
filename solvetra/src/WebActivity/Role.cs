/*
 * Holds one role's shown text and its id, as parsed from JSON.
 */
namespace solvetra.WebActivity
{
    public class Role
    {
        public string role { get; set; }
        public string roleId { get; set; }
    }
}
