/*
 * Reads two database tables through an OLE DB connection and turns them into files. StartImport
 * opens the connection for a data directory and then calls three steps in order. CreateAktowkaXML
 * clears and recreates savePath, then parses the XML in each fir row into a record added to
 * resultProfile. CreateFormsXML writes each frm row's XML to its own .exml file in that folder,
 * and GetAllData serializes resultProfile into one UTF-16 file. The column-index fields are shared
 * state: each table scan sets them before the row methods read them.
 * TestFilePathAndWriteConfigFile separately probes a database directory and records the outcome as
 * a small XML config file.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Data;
using System.Net.Http;

using System.Data.OleDb;
using System.Data.Odbc;

namespace telviRio
{
	class EDekImporter
	{
		/// <summary>
		/// Created by StartImport; the data adapters open it for each Fill and return it to its
		/// previous closed state afterwards.
		/// </summary>
		public OleDbConnection conn = null;

		/// <summary>
		/// Collects the records built by CreatePersonCompany; GetAllData serializes it as the only
		/// profile.
		/// </summary>
		public ProfileRecord resultProfile = new ProfileRecord();
		public List<ProfileRecord> profilesDataList;

		public string frmName = "frm.dbf";
		public string firName = "fir.dbf";

		/// <summary>
		/// Column positions found by name during the table scans; if a named column is absent the
		/// index keeps its earlier value, 0 on a fresh instance, so the first column is read
		/// instead.
		/// </summary>
		public int formsTitleIndex = 0;
		public int formsXMLIndex = 0;
		public int refIndex = 0;
		public int aktowkaInfoIndex = 0;

		/// <summary>
		/// Output folder for the .exml files, under the user's Personal folder; CreateAktowkaXML
		/// empties and recreates it on every import.
		/// </summary>
		public string savePath = Environment.GetFolderPath( Environment.SpecialFolder.Personal ) + "\\calvitro\\fillup\\eDekXML\\";

		public String GetProvider( String path )
		{
			// The path passed in is spliced directly into the connection string as the data
			// source, and frmName and firName are queried as tables relative to it.
			return String.Format( "Provider=vfpoledb;Data Source=" + path + ";Collating Sequence=machine;" );
		}

		/// <summary>
		/// Order matters: CreateAktowkaXML deletes and recreates savePath, so running it after
		/// CreateFormsXML would remove the .exml files just written; GetAllData runs last so
		/// resultProfile already holds every record.
		/// </summary>
		public void StartImport( String completedPath, String path )
		{

			conn = new OleDbConnection( GetProvider( path ) );

			CreateAktowkaXML();
			CreateFormsXML();
			GetAllData( completedPath );

		}

		public void GetAllData( String filePath )
		{
			// Wraps the single resultProfile as the only profile, with Operators left null.
			profilesDataList = new List<ProfileRecord>();

			profilesDataList.Add( resultProfile );
			ImportData importData = new ImportData();
			importData.Profiles = profilesDataList;
			importData.Operators = null;

			StringWriter stringWriter = new StringWriter( new StringBuilder() );
			XmlSerializer serializer = new XmlSerializer( importData.GetType() );
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			// StringWriter reports UTF-16, so the XML declaration says utf-16, which matches the
			// Encoding.Unicode writer below.
			serializer.Serialize( stringWriter, importData, ns );

			// zapis pliku do laczenia 

			if ( File.Exists( filePath ) )
			{
				File.Delete( filePath );
			}

			StreamWriter fileToCreate = new StreamWriter( filePath, false, Encoding.Unicode );
			fileToCreate.WriteLine( stringWriter.ToString() );
			fileToCreate.Flush();
			fileToCreate.Close();


		}

		public void CreateFormsXML()
		{
			List<System.Array> lstXMLForms = new List<System.Array>();

			using ( OleDbDataAdapter da = new OleDbDataAdapter( "select * from " + frmName, conn ) )
			{
				DataTable Dt = new DataTable();
				da.Fill( Dt );
				int i = 0;

				// Names must match exactly, including case; if several columns match, the last one
				// wins because the loop keeps going.
				foreach ( DataColumn c in Dt.Columns )
				{
					var columnName = c.ColumnName;

					if ( columnName == "opis" )
					{
						formsTitleIndex = i;
					}

					if ( columnName == "formmf" )
					{
						formsXMLIndex = i;
					}

					if ( columnName == "refid" )
					{
						refIndex = i;
					}

					i += 1;
				}

				foreach ( DataRow row in Dt.Rows )
				{
					// ItemArray holds the row's values in column order, so the indices found above
					// address them.
					var data = row.ItemArray;

					lstXMLForms.Add( data );

				}

				// Normally CreateAktowkaXML has already recreated the folder; this covers
				// CreateFormsXML being called on its own.
				if ( !Directory.Exists( savePath ) )
				{
					Directory.CreateDirectory( savePath );
				}

				foreach ( System.Array daneformularza in lstXMLForms )
				{
					SaveXML( daneformularza );
				}
			}
		}

		public void CreateAktowkaXML()
		{

			List<System.Array> lstXMLFormsinformacja_o_podmiocie = new List<System.Array>();


			using ( OleDbDataAdapter da = new OleDbDataAdapter( "select * from " + firName, conn ) )
			{
				DataTable Dt = new DataTable();
				da.Fill( Dt );


				int jKolumna = 0;
				foreach ( DataColumn c in Dt.Columns )
				{
					if ( c.ColumnName == "info" )
					{
						aktowkaInfoIndex = jKolumna;
					}

					jKolumna += 1;
				}

				foreach ( DataRow row in Dt.Rows )
				{
					var data = row.ItemArray;
					lstXMLFormsinformacja_o_podmiocie.Add( data );

				}
				if ( Directory.Exists( savePath ) )
				{

					// Attributes are reset to Normal so read-only files can still be deleted; the
					// non-recursive Directory.Delete then needs the folder to hold no subfolders.
					foreach ( var fileToDelete in Directory.GetFiles( savePath ) )
					{
						File.SetAttributes( fileToDelete, FileAttributes.Normal );
						File.Delete( fileToDelete );
					}
					Directory.Delete( savePath );
				}
				Directory.CreateDirectory( savePath );

				foreach ( System.Array daneformularza in lstXMLFormsinformacja_o_podmiocie )
				{
					CreatePersonCompany( daneformularza );
				}
			}

		}

		public void SaveXML( System.Array data )
		{
			String title = (String)data.GetValue( formsTitleIndex );


			title = title.Trim();


			// Trimmed first, then every invalid file-name character becomes '-': a title " Form
			// 1/A " with refid 12 ends up as "Form 1-A-uid-12.exml".
			foreach ( char c in Path.GetInvalidFileNameChars() )
			{
				title = title.Replace( c, '-' );
			}

			// The suffix keeps forms with equal titles apart; without a refid, a later row with
			// the same title replaces the earlier file.
			if ( data.GetValue( refIndex ).ToString() != null && data.GetValue( refIndex ).ToString() != "" )
			{
				title = title + "-uid-" + data.GetValue( refIndex ).ToString();
			}

			{
				// This StreamWriter overload overwrites any existing file and writes UTF-8; the
				// stored XML value is written through its ToString.
				StreamWriter fileToCreate = new StreamWriter( savePath + title + ".exml" );
				fileToCreate.WriteLine( data.GetValue( formsXMLIndex ) );
				fileToCreate.Flush();
				fileToCreate.Close();
			}
		}

		/// <summary>
		/// Returns the inner text of the first element with that name anywhere in the document, or
		/// an empty string when none exists; matching is case-sensitive and ignores nesting, so a
		/// repeated tag yields only its first occurrence.
		/// </summary>
		private String getXMLTagName( XmlDocument xml, string tagName )
		{
			XmlNodeList nodeList = xml.GetElementsByTagName( tagName );

			if ( nodeList == null || nodeList.Count <= 0 )
			{
				return "";
			}
			else
			{
				XmlNode node = nodeList[0];
				return node.InnerText;
			}
		}

		public void CreatePersonCompany( System.Array data )
		{

			PersonCompanyRecord temp = new PersonCompanyRecord();

			var xml = new XmlDocument();
			// A null resolver keeps LoadXml from fetching external resources, such as DTDs, that
			// the stored XML refers to.
			xml.XmlResolver = null;

			String document = data.GetValue( aktowkaInfoIndex ).ToString();
			// Malformed XML in the info column throws XmlException here, and nothing up to
			// StartImport catches it, so the whole import stops.
			xml.LoadXml( document );

			temp.pierwszeImie = getXMLTagName( xml, "IMIE" );
			temp.NIP = getXMLTagName( xml, "NIP" );
			temp.nazwa = getXMLTagName( xml, "NAZWA" );
			// The full name is not read from its own tag; it copies NAZWA.
			temp.nazwaPelna = temp.nazwa;
			temp.czyFirma = "1";
			temp.RodzajPodatnika = getXMLTagName( xml, "RODZAJ" );
			temp.PESEL = getXMLTagName( xml, "PESEL" );
			temp.Telefon = getXMLTagName( xml, "TELEFON" );
			temp.Mail = getXMLTagName( xml, "EMAIL" );
			temp.REGON = getXMLTagName( xml, "REGON" );
			temp.nazwisko = getXMLTagName( xml, "NAZWISKO" );
			temp.dataUrodzenia = getXMLTagName( xml, "DATA_UR" );
			temp.KodUrzedu = getXMLTagName( xml, "US" );
			temp.Ulica = getXMLTagName( xml, "ULICA" );
			temp.NrDomu = getXMLTagName( xml, "NR_DOMU" );
			temp.NrLokalu = getXMLTagName( xml, "NR_LOKALU" );
			temp.KodPocztowy = getXMLTagName( xml, "KOD" );
			temp.Miejscowosc = getXMLTagName( xml, "MIEJSCOWOSC" );
			temp.Wojewodztwo = getXMLTagName( xml, "WOJEWODZTWO" );
			temp.KodKraju = getXMLTagName( xml, "KRAJ" );
			temp.Poczta = getXMLTagName( xml, "POCZTA" );
			temp.Gmina = getXMLTagName( xml, "GMINA" );
			temp.Powiat = getXMLTagName( xml, "POWIAT" );

			if ( temp.czyFirma == "2" )
			{
				temp.UlicaZameldowanie = temp.Ulica;
				temp.NrDomuZameldowanie = temp.NrDomu;
				temp.NrLokaluZameldowanie = temp.NrLokalu;
				temp.KodPocztowyZameldowanie = temp.KodPocztowy;
				temp.MiejscowoscZameldowanie = temp.Miejscowosc;
				temp.WojewodztwoZameldowanie = temp.Wojewodztwo;
				temp.krajZameldowanie = temp.KodKraju;
				temp.PocztaZameldowanie = temp.Poczta;
				temp.GminaZameldowanie = temp.Gmina;
				temp.PowiatZameldowanie = temp.Powiat;
			}
			else
			{
				// The address tags read above are copied into the Dzial group of fields.
				temp.UlicaDzial = temp.Ulica;
				temp.NrDomuDzial = temp.NrDomu;
				temp.NrLokaluDzial = temp.NrLokalu;
				temp.KodPocztowyDzial = temp.KodPocztowy;
				temp.PocztaDzial = temp.Poczta;
				temp.MiejscowoscDzial = temp.Miejscowosc;
				temp.GminaDzial = temp.Gmina;
				temp.PowiatDzial = temp.Powiat;
				temp.WojewodztwoDzial = temp.Wojewodztwo;
				temp.KodKrajuDzial = temp.KodKraju;
			}
			temp.Rachunek = getXMLTagName( xml, "NR_KONTA" );
			resultProfile.PersonCompanyList.Add( temp );
		}

		public void TestFilePathAndWriteConfigFile( String savePath )
		{
			// Fixed default directory used when the caller gives no database path.
			var defaultdbPath = @"C:\ProgramData\WORD Software\eDek";
			TestFilePathAndWriteConfigFile( savePath, defaultdbPath );
		}

		/// <summary>
		/// Probes the directory by opening and closing a connection, and reports any exception in
		/// the file instead of throwing it. The booleans concatenate as True or False, and Escape
		/// replaces XML special characters in the path or message.
		/// </summary>
		public void TestFilePathAndWriteConfigFile( String savePath, string dbPath )
		{
			if ( File.Exists( savePath ) )
			{
				File.Delete( savePath );
			}
			var xmlString = "";
			try
			{


				var myConnection = new OleDbConnection( GetProvider( dbPath ) );
				myConnection.Open();
				myConnection.Close();
				xmlString = "<eDekConfig>\n";
				xmlString += "\t<IsInstalled>" + true + "</IsInstalled>\n";
				xmlString += "\t<eDekDatabasDirectoryPath>" + System.Security.SecurityElement.Escape( dbPath ) + "</eDekDatabasDirectoryPath>\n";
				xmlString += "</eDekConfig>";
			}
			catch ( Exception e )
			{
				xmlString = "<eDekConfig>\n";
				xmlString += "\t<IsInstalled>" + false + "</IsInstalled>\n";
				xmlString += "\t<ErrorMessage>" + System.Security.SecurityElement.Escape( e.Message ) + "</ErrorMessage>\n";
				xmlString += "</eDekConfig>";
			}

			// zapis pliku do laczenia 
			StreamWriter fileToCreate = new StreamWriter( savePath );
			fileToCreate.WriteLine( xmlString );
			fileToCreate.Flush();
			fileToCreate.Close();

		}



	}
}
