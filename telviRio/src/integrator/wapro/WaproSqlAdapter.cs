/*
 * Holds SQL Server login details for a Wapro database and builds connections and the company list
 * from them. The password is kept out of the connection string that getSanitizedConnectionString
 * returns and is added only when connect creates a connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data.SqlClient;
using System.Data;

namespace telviRio.integrator.wapro
{
    //simple Sql server adapter with basic methods
    public class WaproSqlAdapter
    {
        /// <summary>
        /// Set once by the constructor; an empty username selects Windows authentication.
        /// </summary>
        private string serverName { get; set; }
        private string databaseName { get; set; }
        private string username { get; set; }
        private string password { get; set; }

        public WaproSqlAdapter(string serverName,string databaseName,string username, string password)
        {
            this.serverName = serverName;
            this.databaseName = databaseName;
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Builds the connection string without the password. For example, server "srv", database
        /// "db" and user "u" give "Server=srv; Database=db; User Id=u". Without a user the string
        /// ends with "; Integrated Security=True". Values are concatenated as given.
        /// </summary>
        public string getSanitizedConnectionString()
        {
            string fullConnectionString = "Server=" + serverName + "; Database=" + databaseName;
            if (!string.IsNullOrEmpty(username))
            {
                fullConnectionString += "; User Id=" + username;
            } else
            {
                fullConnectionString += "; Integrated Security=True";
            }
            return fullConnectionString;
        }

        public SqlConnection connect()
        {            
            string fullConnectionString = getSanitizedConnectionString();
            
            // The password is added only when both username and password are non-empty. The
            // returned connection is not opened.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                fullConnectionString = appendPassword(fullConnectionString);
            }
            
            return new SqlConnection(fullConnectionString);
        }
        /// <summary>
        /// Reads every row of FIRMA and turns each one into a profile. Profiles stays unset when no
        /// table was filled.
        /// </summary>
        public ImportData getClients(SqlConnection conn)
        {
            ImportData resultData = new ImportData();
            DataSet ds = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter("SELECT * FROM FIRMA", conn);

            da.Fill(ds, "Collection");
            
            if (ds.Tables["Collection"] != null)
            {                
                List<ProfileRecord> profiles = new List<ProfileRecord>();
                foreach (DataRow queryResult in ds.Tables["Collection"].Rows)
                {
                    try
                    {
                        // Filtrujemy tylko firmy, które mają NIP
                        if (!string.IsNullOrEmpty(queryResult["NIP"].ToString()))
                        {
                            ProfileRecord exportSubject = new ProfileRecord();
                            exportSubject.NIP = queryResult["NIP"].ToString();
                            exportSubject.title = queryResult["NAZWA_PELNA"].ToString();
                            exportSubject.externalId = queryResult["ID_FIRMY"].ToString();
                            profiles.Add(exportSubject);
                        }

                    }
                    catch (Exception e)
                    {
                        System.IO.StringWriter sw = new System.IO.StringWriter();
                        try
                        {
                            ObjectDumper.Write(queryResult, ObjectDumperParams.All, sw);
                        }
                        catch { };
                        Log.LogMsg("Błąd podczas parsowania query listy klientów Wapro: " + e.Message + ", " + e.StackTrace);
                    }
                }
                resultData.Profiles = profiles;
            }
            return resultData;
        }

        private string appendPassword(string connStringPart)
        {
            // SqlConnectionStringBuilder parses the existing string and adds the password with
            // proper quoting, so special characters in the password keep the string valid.
            return new SqlConnectionStringBuilder(connStringPart) { Password = password }.ConnectionString;
        }
        
    }
}
