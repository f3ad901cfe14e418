/*
 * Drives an online signing service inside a hidden embedded browser. Start navigates to the
 * service's entry page and hands page script a ScriptManager before base.Start runs. Each
 * completed page load reaches checkUrl, which on the upload page posts the file at
 * Program.InFileDirPath, advances progress and moves on to the signing page before deferring to
 * the base handler. A failed upload shows an error dialog and returns early, skipping the base
 * handler for that load.
 */
using ConsoleApplication1;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

namespace telviRio
{
	/// <summary>
	/// Callers and subclasses must hold full trust.
	/// </summary>
	[PermissionSetAttribute( SecurityAction.InheritanceDemand, Name = "FullTrust" )]
	[PermissionSetAttribute( SecurityAction.LinkDemand, Name = "FullTrust" )]
	[DockingAttribute( DockingBehavior.AutoDock )]
	[ClassInterfaceAttribute( ClassInterfaceType.AutoDispatch )]
	[ComVisibleAttribute( true )]
	class PZSigner : PZSignerScratch
	{
		Label nokeyboard;
		Label label1;

		protected override void checkUrl( object sender, WebBrowserDocumentCompletedEventArgs e )
		{
			if ( e.Url.AbsoluteUri == "https://moj.gov.pl/uslugi/signer/upload?xFormsAppName=SIGNER" )
			{
				Progress( 20 );
				HttpWebRequest request = webRequest( "https://moj.gov.pl/nforms/rest/signer/file" );

				FileInfo file = new FileInfo( Program.InFileDirPath );

				long fileLength = file.Length;
				string fileName = file.Name;

				// A false result means the upload failed; "file" is the form field name and the
				// content type describes the uploaded bytes.
				if ( !HttpUploadFile( request, Program.InFileDirPath, "file", "application/octet-stream" ) )
				{
					Components.ErrorMessage( "Błąd zapisu pliku", "Nie udało się zapisać pliku na serwer (" + Program.InFileDirPath + "). Prosimy ponowić operację", FormClosedHandler, "OK", null, "Zaniechaj" ).ShowDialog();
					return;
				}
				Progress( 30 );

				browser.Navigate( "https://moj.gov.pl/nforms/signer/signDocument" );

			}

			base.checkUrl( sender, e );



		}

		public override bool Start()
		{
			browser.Navigate( "https://obywatel.gov.pl/praca-i-biznes/podpisz-dokument-elektronicznie-wykorzystaj-podpis-zaufany/usluga-online/signer/upload?xFormsAppName=SIGNER&xFormsOrigin=EXTERNAL" );

			browser.Navigated += new WebBrowserNavigatedEventHandler( browser_Navigated );





			// Page script reaches this object through window.external, and it is given the form so
			// script callbacks can act on it.
			ScriptManager objScriptManager = new ScriptManager( this );
			browser.ObjectForScripting = objScriptManager;




			return base.Start();
		}



		private void browser_Navigated( object sender, WebBrowserNavigatedEventArgs e )
		{
		}

		/// <summary>
		/// The label only exists after InitializeComponent has run.
		/// </summary>
		protected override void setNoKeyboard( bool visible )
		{
			nokeyboard.Visible = visible;
		}

		protected override void InitializeComponent()
		{
			base.InitializeComponent();
			ComponentResourceManager resources = new ComponentResourceManager( typeof( telviRio.PZSigner ) );
			this.browser = new WebBrowserExtended();
			this.nokeyboard = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();

			this.SuspendLayout();
			// 
			// browser
			// 
			this.browser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.browser.Location = new System.Drawing.Point( 0, 0 );
			this.browser.MinimumSize = new System.Drawing.Size( 20, 20 );
			this.browser.Name = "browser";
			this.browser.Size = new System.Drawing.Size( 526, 88 );
			this.browser.TabIndex = 0;
			browser.Hide();
			// 
			// label
			// 
			this.nokeyboard.AutoSize = true;
			this.nokeyboard.BackColor = System.Drawing.Color.Red;
			this.nokeyboard.Location = new System.Drawing.Point( 85, 31 );
			this.nokeyboard.Name = "nokeyboard";
			this.nokeyboard.Size = new System.Drawing.Size( 330, 13 );
			this.nokeyboard.TabIndex = 2;
			this.nokeyboard.Text = "Prosimy w tym momencie nie używać przez chwilę klawiatury i myszki";
			this.nokeyboard.UseWaitCursor = true;
			this.nokeyboard.Visible = false;

			//
			//label1
			//
			this.label1.AutoSize = true;
			this.label1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.label1.Location = new System.Drawing.Point( 0, 75 );
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size( 459, 13 );
			this.label1.TabIndex = 3;
			this.label1.Text = "Jeśli podpisywanie trwa zbyt długo, zakończ aplikację podpisywania i spróbuj wysłać ponownie.";
			this.label1.UseWaitCursor = true;
			this.label1.UseWaitCursor = true;




			// 
			// PZSigner
			// 

			this.Controls.Add( this.label1 );
			this.Controls.Add( this.nokeyboard );
			this.Controls.Add( this.browser );
			this.Text = "Podpisywanie poprzez system e-PUAP...";
			this.ResumeLayout( false );
			this.PerformLayout();
		}


		private void label1_Click( object sender, EventArgs e )
		{

		}

		private void PZSigner_Load( object sender, EventArgs e )
		{

		}
	}
}
