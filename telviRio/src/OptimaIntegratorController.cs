/*
 * Reads company profiles from the configured databases through the optima helper and turns them
 * into a list of K24Person records. getConnectionString yields null until configDatabase is set
 * and otherwise delegates to optima. getOptimaCompanies uses optima, optimaDatabaseDict and
 * configDatabase, which must be set beforehand, and reports failures by logging and showing a
 * message box instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace telviRio
{
    public class OptimaIntegratorController : BaseERPIntegratorController
    {
        internal CdnOptima optima { get; set; }
        internal Dictionary<string, DbConfig> optimaDatabaseDict { get; set; }
        internal DbConfig configDatabase { get; set; }

        public OptimaIntegratorController()
        {
            erpName = "optima";
        }

        internal override string getConnectionString()
        {
            // With no config database, null is returned without touching optima.
            return configDatabase == null ? null : optima.getConnectionString(configDatabase);
        }

        public virtual List<K24Person> getOptimaCompanies()
        {
            ImportData importXML;

            try
            {
                importXML = optima.GetXMLData(optimaDatabaseDict, configDatabase, true);
            }
            catch (Exception ex)
            {
                // Any exception from the fetch, including one from an unset optima, ends here, so
                // callers receive null and must check for it.
                telviRio.integrator.IntegratorLogWriter.LogWrite("Błąd połączenia do bazy Optima: " + ex.Message);
                MsgBox.Show("Wystąpił błąd z połączeniem do bazy programu Comarch ERP Optima.", "Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return null;
            }
            // An empty profile list is also treated as failure and returns null rather than an
            // empty list.
            if (importXML.Profiles.Count == 0)
            {
                telviRio.integrator.IntegratorLogWriter.LogWrite("Nie udało się połączyć z żadną bazą klienta pomimo nawiązania połączenia z KNF_Konfiguracja.");
                MsgBox.Show("Pomimo znalezionych baz, nie udało się pobrać informacji o klientach. Więcej informacji w k24_calvitro_logs.", "Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return null;
            }

            List<K24Person> personsList = new List<K24Person>();
            foreach (ProfileRecord company in importXML.Profiles)
            {
                // Null profiles are skipped, so the result can be shorter than Profiles.
                if (company != null)
                {
                    // Only NIP, title (as name) and externalId (as erpId) are carried over.
                    K24Person person = new K24Person() { NIP = company.NIP, name = company.title, erpId = company.externalId };
                    personsList.Add(person);
                }
            }
            return personsList;
        }
    }
}
