/*
 * Plain data record passed between the matching and config-writing code; every property is a
 * settable string.
 */
namespace telviRio
{
    public class K24Person
    {
        public string name { get; set; }
        public string email { get; set; }
        public string NIP { get; set; }
        public string profileId { get; set; }
        public string erpId { get; set; }
        public string eat { get; set; }
    }
}
