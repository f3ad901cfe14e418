/*
 * Value type that bundles connection and login settings: the database server, name and
 * credentials, K24 credentials, an environment label and three URLs. The constructor assigns every
 * property, and DatabaseName takes a default when it is omitted.
 */
using System.Reflection.Emit;

namespace telviRio
{
    public struct OptimaUserParams
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string DbLogin { get; set; }
        public string DbPass { get; set; }
        public string K24Login { get; set; }
        public string K24Pass { get; set; }

        public string CalvitroEnv { get; set; }
        public string ApiUrl { get; set; }
        public string K24Url { get; set; }
        public string InvoiceUrl { get; set; }

        /// <summary>
        /// As a struct, each copy is independent, so changing a property on one copy leaves the
        /// others unchanged. The default database name matches the one in the base controller's
        /// fallback connection string.
        /// </summary>
        public OptimaUserParams(string serverName, string dbLogin, string dbPass, string k24Login,
            string k24Pass, string calvitroEnv, string apiUrl, string k24Url, string invoiceUrl, string databaseName = "CDN_KNF_Konfiguracja")
        {
            this.ServerName = serverName;
            this.DbLogin = dbLogin;
            this.DbPass = dbPass;
            this.K24Login = k24Login;
            this.K24Pass = k24Pass;
            this.CalvitroEnv = calvitroEnv;
            this.ApiUrl = apiUrl;
            this.K24Url = k24Url;
            this.InvoiceUrl = invoiceUrl;
            this.DatabaseName = databaseName;
        }
    }
}
