// Stand-in for the updater program that SoftwareUpdate.ApplyUpdates starts; the real one is not part of this project.
// Updater.exe <application path> <zip> [<zip> ...]: unpacks each zip into the application's folder, then deletes it.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

class Updater
{
	static void Main( string[] args )
	{
		string folder = Path.GetDirectoryName( args[0] );
		for( int i = 1; i < args.Length; i++ )
		{
			new FastZip().ExtractZip( args[i], folder, "" );
			File.Delete( args[i] );
			Console.WriteLine( "Unpacked " + args[i] + " into " + folder );
		}
	}
}
