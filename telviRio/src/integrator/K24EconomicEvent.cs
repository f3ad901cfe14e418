/*
 * Holds one economic event as eight string fields. The constructor sets them all at once, in the
 * order title, type, externalId, externalType, jpkType, kpirType, vatRate, kpirRate.
 */
namespace telviRio.integrator
{
    public class K24EconomicEvent
    {
        public string title { get; set; }
        public string type { get; set; }

        public string externalId { get; set; }
        public string externalType { get; set; }
        public string jpkType { get; set; }
        public string kpirType { get; set; }
        public string vatRate { get; set; }
        public string kpirRate { get; set; }

        /// <summary>
        /// TYPE_INVOICE and TYPE_COST are the string codes for the type field. They are static
        /// readonly fields rather than constants, so they are read at run time.
        /// </summary>
        public static readonly string TYPE_INVOICE = "1";
        public static readonly string TYPE_COST = "0";

        public K24EconomicEvent(string title, string type, string externalId, string externalType, string jpkType, string kpirType, string vatRate, string kpirRate)
        {
            this.title = title;
            this.type = type;
            this.externalId = externalId;
            this.externalType = externalType;
            this.jpkType = jpkType;
            this.kpirType = kpirType;
            this.vatRate = vatRate;
            this.kpirRate = kpirRate;
        }
    }
}
