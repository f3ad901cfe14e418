/*
 * Describes a contractor record as string properties plus nested lists of addresses and bank
 * accounts. It has no behaviour of its own: callers fill or read the properties directly. The
 * nested types only give the list elements a shape.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace telviRio.integrator
{
    public class K24Contractor
    {
        /// <summary>
        /// One address entry of a contractor. Each part of the address is a separate string that
        /// stays null unless it is assigned.
        /// </summary>
        public class K24ContractorAddress
        {
            public string buildingNo { get; set; }
            public string cityName { get; set; }
            public string countryCode { get; set; }
            public string localNo { get; set; }
            public string municipality { get; set; }
            public string postalCityName { get; set; }
            public string postalCode { get; set; }
            public string streetName { get; set; }
            public string township { get; set; }
            public string type { get; set; }
            public string voivodeship { get; set; }
        }
        /// <summary>
        /// One bank account entry of a contractor: the account text, the bank name and a type
        /// string.
        /// </summary>
        public class K24ContractorAccount
        {
            public string account { get; set; }
            public string bankName { get; set; }
            public string type { get; set; }
        }
        public string type { get; set; }
        public string title { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string companyName { get; set; }
        public string nip { get; set; }
        public string pesel { get; set; }
        public string vatUe { get; set; }
        public string otherTaxNumber { get; set; }
        public string regon { get; set; }
        public string externalId { get; set; }
        /// <summary>
        /// hasVatUe is the only property that is not a string or a list, so it reads false rather
        /// than null when it is never set.
        /// </summary>
        public bool hasVatUe { get; set; }
        public string identifierType { get; set; }
        public string lastIdentifierType { get; set; }
        public string taxPayerType { get; set; }
        public string export { get; set; }
        /// <summary>
        /// Both lists start as null, not empty, so code that reads them must check for null before
        /// iterating.
        /// </summary>
        public List<K24ContractorAddress> addresses { get; set; }
        public List<K24ContractorAccount> accounts { get; set; }
    }
}
