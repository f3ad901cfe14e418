/*
 * Plain data record for a payment method: an external id, a title and a type, all strings.
 */
namespace telviRio.integrator
{
    public class K24PaymentMethod
    {
        public string externalId { get; set; }
        public string title { get; set; }
        public string type { get; set; }
    }
}
