/*
 * Serves XML schemas from a local directory before trying the network, as an XmlUrlResolver
 * subclass. ResolveUri maps a fixed set of schema file names, given either as full URLs or as bare
 * names, onto fixed directory-style URIs, and leaves every other reference to the base resolution.
 * GetEntity then flattens the resolved absolute URI into a file name by stripping known server
 * prefixes and turning slashes and colons into underscores. If that file exists in the schema
 * directory, it is opened directly. Otherwise the base resolver is tried on a rewritten address
 * and then on the original one.
 */
using System;
using System.Xml;
using System.IO;
using telviRio;

namespace telviRio
{
    class XMLResolverFillup : XmlUrlResolver
    {
        /// <summary>
        /// Joined to each flattened name with a backslash, so it should not end with a separator.
        /// </summary>
        private string schemaDir;
        public XMLResolverFillup(string schemaDir)
        {
            this.schemaDir = schemaDir;
        }

        /// <summary>
        /// Any exception from the check counts as "missing", so a malformed path makes GetEntity
        /// fall through to remote resolution instead of throwing.
        /// </summary>
        private bool _fileExists(string fileName)
        {
            try
            {
                return File.Exists(fileName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            // Despite the name, AbsoluteUri keeps the scheme; its colon becomes an underscore once
            // the string is flattened.
            string UriWithoutProtocol = absoluteUri.AbsoluteUri;
            Uri redefinedUrl = null;

            if (UriWithoutProtocol.StartsWith("http://jpk.mf.gov.pl/", StringComparison.Ordinal))
            {
                UriWithoutProtocol = Config.FILLUP_SCHEMA_LOCATION + UriWithoutProtocol.Replace("/", "_").Replace(':', '_').Trim();      //URI zmieniony w lokalną ścieżkę
                redefinedUrl = new Uri(UriWithoutProtocol);
            }

            // Tests the string as possibly rewritten above; directory-style URIs of this host get
            // "schemat.xsd" appended, while names already ending in "xsd" are kept.
            if (UriWithoutProtocol.StartsWith("http://crd.gov.pl/", StringComparison.Ordinal) && !UriWithoutProtocol.EndsWith("xsd", StringComparison.Ordinal))
            {
                redefinedUrl = new Uri(UriWithoutProtocol + "schemat.xsd");
            }

            // Known prefixes are removed before flattening, so the local file name is built from
            // the remaining path only.
            string fileNameShort = UriWithoutProtocol.Trim();
            fileNameShort = fileNameShort.Replace(Config.SCHEMA_SERVER_URL, "");
            fileNameShort = fileNameShort.Replace(Config.FILLUP_SCHEMA_LOCATION, "");
            fileNameShort = fileNameShort.Replace(ConsoleApplication1.Program.SECURE_URL + "/files/fillup/schemas/", "");
            fileNameShort = fileNameShort.Replace("/", "_").Replace(':', '_').Trim(); //URI zmieniony w lokalną ścieżkę

            //Pervasive nie obsługuje nazw > 256 znaków.
            if (fileNameShort.Length > 254) fileNameShort = fileNameShort.Substring(0, 250) + ".xsd";

            // A name with no local file and no ".xsd" suffix is taken to be a directory, so
            // "schemat.xsd" is appended; names cut to 254 characters above already end in ".xsd".
            if (!(_fileExists(schemaDir + "\\" + fileNameShort)) && fileNameShort.Substring(fileNameShort.Length - 4) != ".xsd")
			{
				fileNameShort = fileNameShort + "schemat.xsd";
			}

            // A local copy always wins over network retrieval, and it is opened read-only.
            if (_fileExists(schemaDir + "\\" + fileNameShort))
                return new FileStream(schemaDir + "\\" + fileNameShort, FileMode.Open, FileAccess.Read);
            else
            {
                // When no host rule produced an address, the fill-up location plus the flattened
                // name is used.
                if (redefinedUrl == null)
                {
                    redefinedUrl = new Uri(Config.FILLUP_SCHEMA_LOCATION + fileNameShort);
                }

                object entity = null;

                // Any failure on the rewritten address falls back to the original URI; only a
                // second failure is raised, naming both addresses and carrying the inner message.
                try
                {
                    entity = base.GetEntity(redefinedUrl, role, ofObjectToReturn);
                }
                catch
                {
                    try
                    {
                        entity = base.GetEntity(absoluteUri, role, ofObjectToReturn);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Nie znaleziono schematu: " + absoluteUri + ", " + redefinedUrl + ". " + ex.Message, ex);
                    }
                }

                return entity;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive on the whole string, and baseUri is ignored for
        /// these names; the returned directory-style URIs end in "/", which GetEntity later
        /// completes with "schemat.xsd".
        /// </summary>
        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            //jeżeli już to juz wcześniej to przekierowuję
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_VAT(2)_v1-0.xsd" || relativeUri == "Schemat_JPK_VAT(2)_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/10/26/10261/");
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_KR(1)_v1-0.xsd" || relativeUri == "Schemat_JPK_KR(1)_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03091/");
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_WB(1)_v1-0.xsd" || relativeUri == "Schemat_JPK_WB(1)_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03092/");
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_MAG(1)_v1-0.xsd" || relativeUri == "Schemat_JPK_MAG(1)_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03093/");
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_VAT(1)_v1-0.xsd" || relativeUri == "Schemat_JPK_VAT(1)_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03094/");
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_FA(1)_v1-0.xsd" || relativeUri == "Schemat_JPK_FA(1)_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03095/");
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_PKPIR_v1-0.xsd" || relativeUri == "Schemat_JPK_PKPIR_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03096/");
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_PKPIR(2)_v1-0.xsd" || relativeUri == "Schemat_JPK_PKPIR(2)_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/10/26/10262/");
            if (relativeUri == "http://www.mf.gov.pl/documents/764034/5134536/Schemat_JPK_EWP_v1-0.xsd" || relativeUri == "Schemat_JPK_EWP_v1-0.xsd")
                return new Uri("http://jpk.mf.gov.pl/wzor/2016/03/09/03097/");

            // Every unmatched reference resolves normally against baseUri.
            return base.ResolveUri(baseUri, relativeUri);
        }
    }
}
