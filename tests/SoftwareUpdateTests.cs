/*
 * Tests SoftwareUpdate against local files, a loopback listener acting as an HTTP proxy, and a
 * shell script standing in for the updater. Each test gets its own temporary folder, where Open
 * writes the release list and Download builds a zip. Boxes captures and closes the message boxes
 * the class raises, so calls cannot block, and the tests check the captions. A download has to
 * come before ApplyEngineUpdates or ApplyUpdates so there is a zip to hand over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brivanex.Internet;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

public class SoftwareUpdateTests
{
	const string List = "<software><application id='app'><release build='1.0.0.0' download='old'/><release build='1.3.0.0' download='a'/><release build='1.4.0.0' download='b'/></application><application id='other'><release build='2.0' download='c'/></application></software>";
	/// <summary>
	/// xUnit constructs the class anew for every test, so each test gets a fresh folder.
	/// </summary>
	readonly string dir = Directory.CreateDirectory( Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() ) ).FullName;

	SoftwareUpdate Open( string list )
	{
		File.WriteAllText( dir + "/list.xml", list );
		return new SoftwareUpdate( new Uri( dir + "/list.xml" ).AbsoluteUri, "", "", "", "", "" );
	}

	// runs act, closing each message box it raises; returns their captions
	static List<string> Boxes( Action act )
	{
		var captions = new List<string>();
		// A Forms timer ticks only while a message loop runs, and a modal box runs one, so boxes
		// are closed from inside their own loop.
		var timer = new System.Windows.Forms.Timer { Interval = 100 };
		// OpenForms is copied first because closing a form changes that collection.
		timer.Tick += ( s, e ) => { foreach( Form f in new ArrayList( Application.OpenForms ) ) { captions.Add( f.Text ); f.Close(); } };
		timer.Start();
		// The timer is disposed even if act throws, so it cannot close forms in later tests.
		try { act(); } finally { timer.Dispose(); }
		return captions;
	}

	// downloads a zip holding new.bin
	void Download( SoftwareUpdate su )
	{
		var data = new byte[5000];
		// Random bytes barely compress, which keeps the zip large enough for the check that
		// progress is reported more than once.
		new Random().NextBytes( data );
		Directory.CreateDirectory( dir + "/files" );
		File.WriteAllBytes( dir + "/files/new.bin", data );
		new FastZip().CreateZip( dir + "/u.zip", dir + "/files", false, "" );
		Assert.Single( Boxes( () => Assert.True( su.Download( new Uri( dir + "/u.zip" ).AbsoluteUri ) ) ) );
	}

	[Fact]
	public void ListsNewerReleasesOfOneApplication()
	{
		var su = Open( List );
		// With a wrong serial, each call shows one "Trial version" box: three calls give three
		// captions.
		su.SerialNumber = "wrong";
		var boxes = Boxes( () =>
		{
			Assert.True( su.IsNewVersionAvailable( "app", "1.2.0.0", out int found, out string[] urls ) );
			Assert.Equal( new[] { "a", "b" }, urls );
			Assert.Equal( 2, found );
			Assert.False( su.IsNewVersionAvailable( "missing", "1.2.0.0", out found, out urls ) );
			Assert.Equal( 0, found );
			// The build "1.9.5" counts as older than "2.0" even though the two have different
			// numbers of parts.
			Assert.True( su.IsNewVersionAvailable( "other", "1.9.5", out found, out urls ) );
		} );
		Assert.Equal( new[] { "Trial version", "Trial version", "Trial version" }, boxes );
	}

	[Fact]
	public void InvalidListShowsTheErrorAndFindsNothing()
	{
		var su = Open( "<software>" );
		// The root element is never closed, so the list cannot be parsed, and one box with an
		// empty caption is expected.
		Assert.Equal( new[] { "" }, Boxes( () => Assert.False( su.IsNewVersionAvailable( "app", "1.2.0.0", out _, out _ ) ) ) );
	}

	[Fact]
	public void FetchesTheListThroughTheProxy()
	{
		// Port 0 lets the system choose a free port, which is read back when the SoftwareUpdate is
		// created.
		var proxy = new TcpListener( IPAddress.Loopback, 0 );
		proxy.Start();
		string asked = null;
		Task.Run( () =>
		{
			using( var c = proxy.AcceptTcpClient() )
			{
				var r = new StreamReader( c.GetStream() );
				asked = r.ReadLine();
				// Skips the headers up to the blank line that ends the request.
				while( r.ReadLine() != "" ) { }
				var w = new StreamWriter( c.GetStream() );
				// Content-Length can use the character count because the list is plain ASCII.
				w.Write( "HTTP/1.1 200 OK\r\nContent-Length: " + List.Length + "\r\n\r\n" + List );
				w.Flush();
			}
		} );
		// The global default proxy is restored afterwards so that whatever is set there cannot
		// reach other tests.
		var old = WebRequest.DefaultWebProxy;
		try
		{
			var su = new SoftwareUpdate( "http://updates.example/list.xml", "127.0.0.1", ( (IPEndPoint)proxy.LocalEndpoint ).Port.ToString(), "user", "secret", "" );
			// The request line was recorded before the constructor returned, so the list was
			// fetched at construction, in proxy form with the full URL.
			Assert.Equal( "GET http://updates.example/list.xml HTTP/1.1", asked );
			Boxes( () => Assert.True( su.IsNewVersionAvailable( "app", "1.2.0.0", out _, out _ ) ) );
		}
		finally { WebRequest.DefaultWebProxy = old; proxy.Stop(); }
	}

	[Fact]
	public void DownloadsWithProgressAndUnpacksBesideTheUpdater()
	{
		var su = Open( List );
		var read = new List<int>();
		int total = 0;
		su.OnDownloadData += ( s, e ) => { read.Add( e.bytesReadSoFar ); total = e.totalDownloadSize; };
		string home = Environment.GetFolderPath( Environment.SpecialFolder.Personal );
		var before = Directory.GetFiles( home, "*.zip" );
		Download( su );
		// Comparing against the earlier listing isolates the zip this download saved in the user's
		// documents folder.
		string zip = Assert.Single( Directory.GetFiles( home, "*.zip" ).Except( before ) );
		Assert.Equal( new FileInfo( dir + "/u.zip" ).Length, total );
		Assert.True( read.Count > 1 );
		// Progress values never decrease and end at the full zip size.
		Assert.Equal( read.OrderBy( n => n ), read );
		Assert.Equal( total, read.Last() );
		// The zip is unpacked into the folder of the given updater path, which need not exist
		// beforehand, and the zip is then removed.
		su.ApplyEngineUpdates( dir + "/app/updater.exe" );
		Assert.True( File.Exists( dir + "/app/new.bin" ) );
		Assert.False( File.Exists( zip ) );
		// a second download is applied on its own
		Download( su );
		su.ApplyEngineUpdates( dir + "/app/updater.exe" );
		Assert.Empty( Directory.GetFiles( home, "*.zip" ).Except( before ) );
		Assert.ThrowsAny<WebException>( () => su.Download( new Uri( dir + "/missing.zip" ).AbsoluteUri ) );
	}

	[Fact]
	public void StartsTheUpdaterWithTheApplicationAndItsZips()
	{
		var su = Open( List );
		Download( su );
		string updater = dir + "/updater";
		// The script writes one argument per line to a temporary file, then renames it, so the
		// .args file appears only when complete.
		File.WriteAllText( updater, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n" );
		Process.Start( "chmod", "+x " + updater ).WaitForExit();
		su.ApplyUpdates( updater );
		// the application was told to exit: its next message loop ends at once
		Assert.Empty( Boxes( () => MessageBox.Show( "after exit" ) ) );
		// Waits up to ten seconds for the script to finish.
		for( int i = 0; i < 100 && !File.Exists( updater + ".args" ); i++ )
			Thread.Sleep( 100 );
		var args = File.ReadAllLines( updater + ".args" );
		Assert.Equal( 2, args.Length );
		Assert.Equal( Application.ExecutablePath, args[0] );
		Assert.True( File.Exists( args[1] ) );
		File.Delete( args[1] );
	}

	[Fact]
	public void TellsOtherInstancesAndAssemblyVersions()
	{
		var su = Open( List );
		Assert.False( su.IsAnotherInstanceRunning() );
		string twin = dir + "/" + Process.GetCurrentProcess().ProcessName;
		// A copy of sleep running under this process's name counts as another instance for ten
		// seconds.
		File.Copy( "/bin/sleep", twin );
		using( var p = Process.Start( twin, "10" ) )
		{
			Assert.True( su.IsAnotherInstanceRunning() );
			p.Kill();
		}
		var asm = typeof( SoftwareUpdate ).Assembly;
		// For this assembly the file version is expected to match its assembly version.
		Assert.Equal( asm.GetName().Version.ToString(), su.GetAssemblyFileVersion( asm.Location ) );
	}
}
