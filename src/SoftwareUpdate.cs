using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Net;
using System.Windows;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using System.Reflection;

namespace Brivanex.Internet
{
	public class SoftwareUpdate
	{
		// download details
		/// <summary>
		/// Returns the amount of data that has been downloaded and the total bytes that it will download
		/// </summary>
		public delegate void DownloadData (object sender, SoftwareUpdateEventArgs e);
		public event DownloadData OnDownloadData;

		private string
			_applicationXmlUrl,
			_proxyServer,
			_proxyPort,
			_proxyUser,
			_proxyPassword,
			_proxyDomain;

		string xml = null;
		WebProxy _webProxy = null;
		WebClient _wc = new WebClient();
		NetworkCredential _credential = null;
		string _serialNumber = "";
		bool isRegistered = false;
		string registeredSerial = "REGISTERED_SERIAL_PLACEHOLDER";

		// list of zipped files that are waiting to be applied as an update
		ArrayList filesToUnzip = null;

		public SoftwareUpdate( string applicationXmlUrl, string proxyServer, string proxyPort, string proxyUser, string proxyPassword, string proxyDomain )
		{
			_applicationXmlUrl = applicationXmlUrl;
			_proxyServer = proxyServer;
			_proxyPort = proxyPort;
			_proxyUser = proxyUser;
			_proxyPassword = proxyPassword;
			_proxyDomain = proxyDomain;

			// create our proxy and point the system to use it
			if( proxyServer != "" )
			{
				_credential = new NetworkCredential( proxyUser, proxyPassword, proxyDomain );
				_webProxy = new WebProxy( proxyServer, int.Parse( proxyPort ) );
				_webProxy.Credentials = _credential;
				// This sets the process-wide default proxy, so every later web request in the
				// process uses it, not just this class. proxyPort must parse as an int or the
				// constructor throws.
				GlobalProxySelection.Select = _webProxy;
			}

			// download our xml file and get the string version
			byte[] b = _wc.DownloadData( applicationXmlUrl );
			xml = System.Text.Encoding.UTF8.GetString(b, 0, b.Length);

			// create our filesToUnzip list
			filesToUnzip = new ArrayList();
		}

		/// <summary>
		/// The current process is included in the list, so more than one match means another copy.
		/// Any program with the same process name also counts.
		/// </summary>
		public bool IsAnotherInstanceRunning()
		{
			Process curr = Process.GetCurrentProcess();
			Process[] procs = Process.GetProcessesByName( curr.ProcessName );
			if( procs.Length > 1 )
				return true;
			return false;
		}

		/// <summary>
		/// Used to determine if an update for our application exists.
		/// </summary>
		/// <param name="applicationId">What application ID are we looking for a new version of</param>
		/// <param name="buildNumber">What are we currently running</param>
		/// <param name="updatesFound">How many updates has the xml file downloaded?</param>
		/// <param name="downloadUrls">String array of the download urls returned from the XML</param>
		/// <returns></returns>
		public bool IsNewVersionAvailable(string applicationId, string buildNumber, out int updatesFound, out string[] downloadUrls)
		{
			updatesFound = 0;
			downloadUrls = null;
			ArrayList tmpArray = new ArrayList();

			try
			{
				if (xml != null)
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml( xml );

					XmlNode no = doc.SelectSingleNode( @"/software/application[@id=""" + applicationId + @"""]" );
					if( no != null )
					{
						XmlNodeList nl = no.SelectNodes( @"release" );
						foreach (XmlNode n in nl)
						{
							string build = n.Attributes["build"].InnerText;
							// compare part by part, a missing part counting as 0 (2.0 is above 1.9.5)
							Version buildNo = new Version( string.Join( ".", ( build + ".0.0.0" ).Split( '.' ), 0, 4 ) );
							if (buildNo > new Version( string.Join( ".", ( buildNumber + ".0.0.0" ).Split( '.' ), 0, 4 ) ))
							{
								updatesFound = updatesFound + 1;
								tmpArray.Add( n.Attributes["download"].InnerText );
							}
						}
					}
				}
				if (updatesFound > 0)
				{
					downloadUrls = (string [])tmpArray.ToArray(typeof (string));
				}

				// The trial notice is shown after every check that does not throw, until a
				// matching serial is set.
				CheckTrial();
				return (updatesFound > 0) ? true : false;
			}
			catch (Exception errMsg)
			{
				MessageBox.Show( errMsg.Message );
				return false;
			}
		}

		private void CheckTrial()
		{
			if( !isRegistered )
			{
				MessageBox.Show( "You are using a trial version of Software Updater 1.0 for .NET\n\nAvailable at http://www.software-updater.example\nBuy for only $29.95", "Trial version", MessageBoxButtons.OK, MessageBoxIcon.Information );
			}
		}

		public bool Download( string url )
		{
			Stream s = null;
			FileStream fs = null;
			WebResponse webResp = null;
			try
			{
				s = _wc.OpenRead(url);
				string localPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" + System.Guid.NewGuid() + ".zip";

				fs = new FileStream( localPath, FileMode.CreateNew, FileAccess.Write );

				// create our buffer and counters
				byte[] buf = new byte[1024];
				int bytesRead = 0;
				int totalDownloadedByteCount = 0;

				// GET THE TOTAL FILE SIZE
				WebRequest webRequest = WebRequest.Create(url);
				webResp = webRequest.GetResponse();

				SoftwareUpdateEventArgs eArgs = new SoftwareUpdateEventArgs();
				eArgs.totalDownloadSize = Convert.ToInt32( webResp.ContentLength );

				while( ( bytesRead = s.Read( buf, 0, buf.Length ) ) != 0 )
				{
					totalDownloadedByteCount += bytesRead;
					fs.Write( buf, 0, bytesRead );
					fs.Flush();

					// this is for our OnDownloadData
					if( OnDownloadData != null )
					{
						// One args object is reused for every event, so handlers see its fields
						// change.
						eArgs.bytesReadSoFar = totalDownloadedByteCount;
						OnDownloadData( this, eArgs );
					}
				}
				fs.Close();
				s.Close();

				// check to make sure the file exists
				if( File.Exists( localPath ) )
					filesToUnzip.Add( localPath );

				webResp.Close();
				CheckTrial();
				return true;
			}
			catch (Exception errMsg)
			{
				// release what was opened before the failure
				if( fs != null ) fs.Close();
				if( s != null ) s.Close();
				if( webResp != null ) webResp.Close();
				// A partly written zip stays in the Personal folder and is not queued for
				// unzipping.
				throw errMsg;
			}
		}

		public void ApplyUpdates( string updaterPath )
		{
			string engineExe = Application.ExecutablePath;
			StringBuilder sb = new StringBuilder();
			sb.Append( "\"" + engineExe + "\" " );
			
			foreach( string file in filesToUnzip )
				sb.Append( "\"" + file + "\" " );

			if( File.Exists( updaterPath ) )
			{
				// The arguments are the executable path, then each queued zip, all quoted.
				// Substring drops the trailing space.
				ProcessStartInfo psi = new ProcessStartInfo( updaterPath, sb.ToString().Substring( 0, sb.ToString().Length - 1 ) );
				Process.Start( psi );
			}
			// The application exits even when updaterPath does not exist.
			Application.Exit();
		}

		public void ApplyEngineUpdates( string updaterPath )
		{
			// extract files
			string rootFolder = new FileInfo( updaterPath ).DirectoryName;
			foreach( string file in filesToUnzip )
			{
				FastZip fz = new FastZip();
				fz.ExtractZip( file, rootFolder, "" );

				// delete zip file
				if( File.Exists( file ) )
					File.Delete( file );
			}
			// Clearing the list makes a second call extract nothing.
			filesToUnzip.Clear();
		}

		public string GetAssemblyFileVersion( string filename )
		{
			AssemblyName assemblyInfo = AssemblyName.GetAssemblyName( filename );
			return assemblyInfo.Version.ToString();
		}

		public string SerialNumber
		{
			get{ return _serialNumber; }
			set
			{
				_serialNumber = value;
				// isRegistered is only ever set to true, so a later different serial does not
				// unregister.
				if( _serialNumber == registeredSerial )
					isRegistered = true;
			}
		}
	}

	public class SoftwareUpdateEventArgs
	{
		public int bytesReadSoFar = 0;
		public int totalDownloadSize = 0;
		public SoftwareUpdateEventArgs()
		{
		}
	}
}
