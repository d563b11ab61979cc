/*
 * Checks a release list for newer builds of this program, downloads each one while printing
 * progress, then hands them to the updater.
 */
using System;
using System.Reflection;
using Brivanex.Internet;

// An application that updates itself: Example.exe <update list URL> <application id> <updater path>
class Program
{
	static void Main( string[] args )
	{
		SoftwareUpdate su = new SoftwareUpdate( args[0], "", "", "", "", "" );
		// The file version of this executable is the build that the release list is compared
		// against.
		string build = su.GetAssemblyFileVersion( Assembly.GetExecutingAssembly().Location );
		if( su.IsAnotherInstanceRunning() )
		{
			Console.WriteLine( "Another instance is running." );
			return;
		}
		int found;
		string[] urls;
		bool newer = su.IsNewVersionAvailable( args[1], build, out found, out urls );
		Console.WriteLine( "Build " + build + ": " + found + " new release(s)" );
		if( !newer )
			return;
		// The carriage return redraws one progress line per file.
		su.OnDownloadData += ( s, e ) => Console.Write( "\r  " + e.bytesReadSoFar + " of " + e.totalDownloadSize + " bytes" );
		foreach( string url in urls )
		{
			Console.WriteLine( url );
			su.Download( url );
			Console.WriteLine();
		}
		// Called only after every listed release has downloaded.
		su.ApplyUpdates( args[2] );
	}
}
