using System.Collections.Generic;

namespace telviRio.integrator
{
    /// <summary>
    /// Reads one client's data from an ERP database for the K24 import: contractors, accounting
    /// categories (economic events) and payment methods, each for the client's id in the ERP.
    /// </summary>
    public interface IIntegratorDataExtractor
    {
        List<K24Contractor> getContractors(string clientId);
        List<K24EconomicEvent> getEconomicEvents(string clientId);
        List<K24PaymentMethod> getPaymentMethods(string clientId);
    }
}
