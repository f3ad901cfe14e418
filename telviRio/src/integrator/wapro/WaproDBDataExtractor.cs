/*
 * Reads one client's data from a Wapro SQL Server database and turns it into K24 objects: economic
 * events, contractors and payment methods. Each public method builds a fixed query, gets a new
 * connection from the shared WaproSqlAdapter, fills a DataSet table named "Collection" and maps
 * its rows one by one. A row that fails to map is logged and skipped, so a result can be shorter
 * than its table. Null is returned only when no table was filled. The client id is bound as a SQL
 * parameter.
 */
using telviRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Data.SqlClient;
using System.Data;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using System.Diagnostics;
using telviRio.service.wapro;
using System.Web;
using telviRio.integrator.wapro;

namespace telviRio.integrator.wapro
{
    public class WaproDBDataExtractor : IIntegratorDataExtractor
    {
        /// <summary>
        /// Supplied by the caller; it is only asked for new connections, one per query.
        /// </summary>
        private WaproSqlAdapter _adapter;

        public WaproDBDataExtractor(WaproSqlAdapter adapterInstance)
        {
            _adapter = adapterInstance;
        }

        /// <summary>
        /// Returns the client's economic events with their KPiR column mapping and derived
        /// deduction and VAT rates.
        /// </summary>
        public List<K24EconomicEvent> getEconomicEvents(string clientId)
        {
            ImpExpLogWriter.LogWrite("Rozpoczynam połączenie sql w celu wyciągnięcia danych o kategoriach księgowych");            
            // Odl holds the client's deduction-coefficient rows for the current year only. The
            // CROSS APPLY turns KodOdliczeniaVAT into a raw rate: '0' gives 100, '100' gives 0,
            // '200' takes STAWKA_POZ, '300' takes PREPROPORCJA, and '400' multiplies both and
            // divides by 100. Any other code, or a missing coefficient, gives 100. vatRate snaps
            // that rate to 0, 50 or 100; raw 40 gives (1-0.4)*2=1.2, rounded to 1, times 50 = 50.
            // Columns 7 and 8 get type '1' and all others '0'.
            string query = @"
WITH Odl AS (
    SELECT *
    FROM dbo.kp_wspolczynnik_odliczenia_vat
    WHERE ID_FIRMY = @clientId
      AND ROK = YEAR(GETDATE())
)
SELECT 
    kzg.ID AS externalId,
    kzg.OPIS AS title,
    CASE 
        WHEN kzg.KOLUMNA IN ('7', '8') THEN '1'
        WHEN kzg.KOLUMNA IN ('10', '11', '12', '13') THEN '0'
        ELSE '0'
    END AS type,
    CASE
        WHEN kzg.KOLUMNA = '7' THEN 'KPIR_SALE'
        WHEN kzg.KOLUMNA = '8' THEN 'KPIR_OTHER_INCOME'
        WHEN kzg.KOLUMNA = '10' THEN 'KPIR_COSTS'
        WHEN kzg.KOLUMNA = '11' THEN 'KPIR_COST_SIDEBACK'
        WHEN kzg.KOLUMNA = '12' THEN 'KPIR_SALARY'
        WHEN kzg.KOLUMNA = '13' THEN 'KPIR_OTHER_COST'
        ELSE 'NOT_KPIR'
    END AS kpirType,
    FORMAT(r.kpirRateRaw, 'F2') AS kpirRate,
    FORMAT(ROUND((1 - r.kpirRateRaw / 100.0) * 2, 0) * 50, 'F2') AS vatRate,
    'JPK_OTHER' AS jpkType,
    kzg.typ_vat AS externalType
FROM dbo.KP_ZDARZENIE_GOSPODARCZE kzg
LEFT JOIN Odl 
    ON Odl.ID_FIRMY = kzg.ID_FIRMY
CROSS APPLY (
    SELECT 
        CAST(
            CASE
                WHEN kzg.KodOdliczeniaVAT = '0' THEN 100.00
                WHEN kzg.KodOdliczeniaVAT = '100' THEN 0.00
                WHEN kzg.KodOdliczeniaVAT = '200' AND Odl.STAWKA_POZ IS NOT NULL THEN Odl.STAWKA_POZ
                WHEN kzg.KodOdliczeniaVAT = '300' AND Odl.PREPROPORCJA IS NOT NULL THEN Odl.PREPROPORCJA
                WHEN kzg.KodOdliczeniaVAT = '400' AND Odl.STAWKA_POZ IS NOT NULL AND Odl.PREPROPORCJA IS NOT NULL 
                     THEN Odl.STAWKA_POZ * Odl.PREPROPORCJA / 100
                WHEN kzg.KodOdliczeniaVAT = '-1' THEN 100.00
                ELSE 100.00
            END AS FLOAT
        ) AS kpirRateRaw
) r
WHERE kzg.ID_FIRMY = @clientId;
";
            ImpExpLogWriter.LogWrite("Query do wyciągania danych o kategoriach księgowych gotowe do wykonania");


            DataSet ds = new DataSet();
            SqlConnection conn = _adapter.connect();
            
            // SqlDataAdapter.Fill opens a closed connection and closes it again, so no explicit
            // Open or Close is needed here.
            SqlDataAdapter da = new SqlDataAdapter(query, conn);
            // A parameter whose value is plain null is not sent at all, so null is mapped to
            // DBNull to send SQL NULL. With NULL the WHERE clause matches no rows.
            da.SelectCommand.Parameters.AddWithValue("@clientId", (object)clientId ?? DBNull.Value);

            da.Fill(ds, "Collection");

            // An empty result still creates the Collection table, so zero matching rows give an
            // empty list rather than null.
            if (ds.Tables["Collection"] != null)
            {                
                DataRowCollection queryResults = ds.Tables["Collection"].Rows;
                ImpExpLogWriter.LogWrite(string.Format("Query wykonane poprawnie, parsuję tabelę {0} rekordów.", queryResults.Count));
                List<K24EconomicEvent> ecoEvents = new List<K24EconomicEvent>();                
                foreach (DataRow queryResult in queryResults)
                {
                    // A mapping failure affects only this row; the exception is logged with its
                    // stack trace and the loop continues.
                    try
                    {
                        string title = queryResult["title"].ToString();
                        string externalId = queryResult["externalId"].ToString();
                        string type = queryResult["type"].ToString();
                        string externalType = queryResult["externalType"].ToString();
                        string kpirType = queryResult["kpirType"].ToString();
                        string kpirRate = queryResult["kpirRate"].ToString();
                        string jpkType = queryResult["jpkType"].ToString();
                        string vatRate = queryResult["vatRate"].ToString();
                        // Arguments are positional and their order differs from the query's column
                        // order, so changing either must be checked against the K24EconomicEvent
                        // constructor.
                        ecoEvents.Add(new K24EconomicEvent(title, type, externalId, externalType, jpkType, kpirType, vatRate, kpirRate));

                    }
                    catch (Exception e)
                    {
                        StringWriter sw = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(queryResult, ObjectDumperParams.All, sw);
                        }
                        catch { };
                        Log.LogMsg("Błąd podczas parsowania query listy zdarzeń gospodarczych Wapro: " + e.Message + ", " + e.StackTrace);
                    }
                }

                return ecoEvents;
            }
            else
            {
                ImpExpLogWriter.LogWrite("Nie znaleziono rekordów kategorii księgowych lub query jest błędne");
                return null;
            }

        }

        /// <summary>
        /// Returns the client's contractors, leaving out the one named 'Sprzedaż detaliczna', with
        /// tax identifiers split by country and EU flag.
        /// </summary>
        public List<K24Contractor> getContractors(string clientId)
        {
            DataSet ds = new DataSet();
            ImpExpLogWriter.LogWrite("Rozpoczynam połączenie sql w celu wyciągnięcia danych kontrahentów");
            SqlConnection conn = _adapter.connect();

            // An empty SYM_KRAJU counts as Polish: it is reported as 'PL' and keeps the NIP. vatUe
            // is the country code plus the NIP, and only for EU-flagged contractors.
            // otherTaxNumber holds the NIP of a foreign contractor that is not EU-flagged.
            // taxPayerType is FIZ when PESEL is a non-empty string and NIEFIZ when it is empty or
            // NULL. The left join adds the account referenced by ID_RACHUNKU, or NULLs when there
            // is none.
            string query = @"select
    kh.ID_KONTRAHENTA as externalId,
    kh.NAZWA_PELNA as title,
    kh.NAZWA as companyName,
    (case
        when kh.SYM_KRAJU = 'PL' or kh.SYM_KRAJU = '' then kh.NIP
        else null
    end) as nip,
    kh.REGON as regon,
    (case
        when kh.SYM_KRAJU = '' then 'PL'
        else kh.SYM_KRAJU
    end) as address_countryCode,
    kh.WOJEWODZTWO as address_voivodeship,
    kh.KOD_POCZTOWY as address_postalCode,
    kh.MIEJSCOWOSC as address_cityName,
    kh.ULICA_LOKAL as address_streetName,
    kh.KontrahentUE as hasVatUe,
    kh.PESEL as pesel,
    (case
        when kh.KontrahentUE = '1' then kh.SYM_KRAJU + kh.NIP
        else null
    end) as vatUe,
    (case
        when kh.KontrahentUE = '0' and kh.SYM_KRAJU <> '' and kh.SYM_KRAJU <> 'PL' then kh.NIP
        else null
    end) as otherTaxNumber,
    (case
        when kh.pesel <> null or kh.pesel <> '' then 'FIZ'
        else 'NIEFIZ'
    end) as taxPayerType,
    rk.NazwaBanku as account_bankName,
    rk.NumerRachunku as account_account,
    'FIRMA' as account_type,
    'FIRMA' as type,
    kh.KOD_KONTRAHENTA as export    
from dbo.KONTRAHENT kh
left join dbo.KP_V_RACHUNEK_KONTRAHENTA rk on kh.ID_RACHUNKU = rk.IDRachunku
where
    kh.NAZWA <> 'Sprzedaż detaliczna' and
    ID_FIRMY = @clientId
";
            ImpExpLogWriter.LogWrite("Query do wyciągania danych kontrahentów gotowe do wykonania");


            SqlDataAdapter da = new SqlDataAdapter(query, conn);
            // Null is mapped to DBNull so the parameter is still sent; a NULL id matches no
            // contractor.
            da.SelectCommand.Parameters.AddWithValue("@clientId", (object)clientId ?? DBNull.Value);

            da.Fill(ds, "Collection");

            if (ds.Tables["Collection"] != null)
            {
                DataRowCollection queryResults = ds.Tables["Collection"].Rows;
                ImpExpLogWriter.LogWrite(string.Format("Query wykonane poprawnie, parsuję tabelę {0} rekordów.", queryResults.Count));
                List<K24Contractor> contractors = new List<K24Contractor>();
                foreach (DataRow queryResult in queryResults)
                {
                    try
                    {
                        string identifierType;
                        string lastIdentifierType;
                        
                        // Identifier priority is OTHER, then VATUE, then NIP, with PESEL as the
                        // fallback even when the PESEL is empty. A DBNull otherTaxNumber passes
                        // the null check but converts to "", so the empty-string test rules it
                        // out. For example, an EU-flagged 'DE' contractor with NIP '123' has vatUe
                        // 'DE123' and becomes VATUE. An EU-flagged 'PL' contractor fails the
                        // country test and falls through to NIP.
                        if (queryResult["otherTaxNumber"] != null && queryResult["otherTaxNumber"].ToString() != "")
                        {
                            identifierType = "OTHER";
                            lastIdentifierType = "OTHER";
                        }
                        else if (!(queryResult["vatUe"] is DBNull) && queryResult["address_countryCode"].ToString() != "PL")
                        {
                            identifierType = "VATUE";
                            lastIdentifierType = "VATUE";                                
                        }
                        else if (!(queryResult["nip"] is DBNull) && queryResult["nip"].ToString() != "")
                        {
                            identifierType = "NIP";
                            lastIdentifierType = "NIP";
                        }
                        else
                        {
                            identifierType = "PESEL";
                            lastIdentifierType = "PESEL";
                        }

                        List<K24Contractor.K24ContractorAccount> accounts = new List<K24Contractor.K24ContractorAccount>();
                        // Without an account number the contractor gets an empty accounts list,
                        // never null.
                        if(!(queryResult["account_account"] is DBNull) && queryResult["account_account"].ToString() != "" )
                        {
                            accounts = new List<K24Contractor.K24ContractorAccount>
                            {
                                new K24Contractor.K24ContractorAccount
                                {
                                    account = queryResult["account_account"].ToString(),
                                    bankName = queryResult["account_bankName"].ToString(),
                                    type = queryResult["account_type"].ToString(),
                                }
                            };
                        }

                        // Every contractor gets exactly one address built from the address_
                        // columns, even when they are all empty.
                        List<K24Contractor.K24ContractorAddress> addresses = new List<K24Contractor.K24ContractorAddress>
                        {
                            new K24Contractor.K24ContractorAddress
                            {
                                streetName = queryResult["address_streetName"].ToString(),
                                cityName = queryResult["address_cityName"].ToString(),
                                countryCode = queryResult["address_countryCode"].ToString(),
                                postalCode = queryResult["address_postalCode"].ToString(),
                                voivodeship = queryResult["address_voivodeship"].ToString(),
                            }
                        };


                        K24Contractor contractor = new K24Contractor
                        {
                            accounts = accounts,
                            addresses = addresses,
                            externalId = queryResult["externalId"].ToString(),
                            companyName = queryResult["companyName"].ToString(),
                            hasVatUe = queryResult["hasVatUe"].ToString() == "True" || queryResult["hasVatUe"].ToString() == "1",
                            nip = !(queryResult["nip"] is DBNull) ? DataUtil.SanitizeNIP(queryResult["nip"].ToString(), true) : null,
                            vatUe = !(queryResult["vatUe"] is DBNull) ? DataUtil.SanitizeNIP(queryResult["vatUe"].ToString(), true) : null,
                            pesel = queryResult["pesel"].ToString(),
                            regon = queryResult["regon"].ToString(),
                            otherTaxNumber = !(queryResult["otherTaxNumber"] is DBNull) ? DataUtil.SanitizeNIP(queryResult["otherTaxNumber"].ToString(), true) : null,
                            type = queryResult["type"].ToString(),
                            title = queryResult["title"].ToString(),
                            identifierType = identifierType,
                            lastIdentifierType = lastIdentifierType,
                            taxPayerType = queryResult["taxPayerType"].ToString(),
                            export = queryResult["export"].ToString(),
                        };
                        contractors.Add(contractor);

                    }
                    catch (Exception e)
                    {
                        StringWriter sw = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(queryResult, ObjectDumperParams.All, sw);
                        }
                        catch { };
                        ImpExpLogWriter.LogWrite("Błąd podczas parsowania query listy kontrahentów Wapro: " + e.Message + ", " + e.StackTrace);
                    }
                }

                return contractors;
            }
            else
            {
                ImpExpLogWriter.LogWrite("Nie znaleziono rekordów kontrahentów lub query jest błędne");
                return null;
            }
        }

        /// <summary>
        /// Returns every row of FORMA_PLATNOSCI as a payment method with id, title and code.
        /// </summary>
        public List<K24PaymentMethod> getPaymentMethods(string clientId)
        {
            ImpExpLogWriter.LogWrite("Rozpoczynam połączenie sql w celu wyciągnięcia danych o metodach płatności");            
            string query = @"select
    fp.ID_FORMY as externalId,
    fp.NAZWA as title,
    fp.KOD as type
from dbo.FORMA_PLATNOSCI fp
";
            ImpExpLogWriter.LogWrite("Query do wyciągania danych o metodach płatności gotowe do wykonania");


            DataSet ds = new DataSet();
            SqlConnection conn = _adapter.connect();
            
            SqlDataAdapter da = new SqlDataAdapter(query, conn);

            da.Fill(ds, "Collection");

            if (ds.Tables["Collection"] != null)
            {                
                DataRowCollection queryResults = ds.Tables["Collection"].Rows;
                ImpExpLogWriter.LogWrite(string.Format("Query wykonane poprawnie, parsuję tabelę {0} rekordów.", queryResults.Count));
                List<K24PaymentMethod> paymentMethods = new List<K24PaymentMethod>();
                foreach (DataRow queryResult in queryResults)
                {
                    try
                    {
                        // KOD becomes the type and NAZWA the title, copied as text with no
                        // mapping.
                        K24PaymentMethod pm = new K24PaymentMethod
                        {
                            externalId = queryResult["externalId"].ToString(),
                            title = queryResult["title"].ToString(),
                            type = queryResult["type"].ToString()
                        };
                        paymentMethods.Add(pm);

                    }
                    catch (Exception e)
                    {
                        StringWriter sw = new StringWriter();
                        try
                        {
                            ObjectDumper.Write(queryResult, ObjectDumperParams.All, sw);
                        }
                        catch { };
                        Log.LogMsg("Błąd podczas parsowania query listy metod płatności Wapro: " + e.Message + ", " + e.StackTrace);
                    }
                }

                // Can be empty when the table has no rows.
                return paymentMethods;
            }
            else
            {
                ImpExpLogWriter.LogWrite("Nie znaleziono rekordów metod płatności lub query jest błędne");
                return null;
            }
        }

    }
}
