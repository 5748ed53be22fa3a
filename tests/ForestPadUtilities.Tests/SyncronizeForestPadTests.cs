/*
 * Runs SyncronizeForestPad against a live sync service whose address and data folder come from
 * environment variables, puts outlines on the local and server sides, and checks which way each
 * copy went. Each test prefixes its files with a fresh GUID, so the files of other runs in the
 * shared server folder don't clash with its own. The constructor does the whole sync and reports
 * only through the label and progress bar, which the helper hands back for the assertions.
 */
namespace ForestPadUtilities.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;
	using System.Xml;
	using Xunit;

	/// <summary>
	/// Runs against the sync service's stand-in, which test.sh starts and names in
	/// FORESTPAD_SERVICE_URL and FORESTPAD_SERVICE_DATA, with the account tester/secret.
	/// </summary>
	public class SyncronizeForestPadTests
	{
		/// <summary>
		/// The server keeps each user's files in a folder named for that user; this one is made if
		/// missing, once for the class.
		/// </summary>
		private static readonly string serverDirectory =
			Directory.CreateDirectory( Path.Combine( Environment.GetEnvironmentVariable( "FORESTPAD_SERVICE_DATA" ), "tester" ) ).FullName;

		/// <summary>
		/// The non-ASCII name lets the tests check that text survives the trip through the service.
		/// </summary>
		private static void writeOutline( string path, string guid, DateTime updated )
		{
			ForestDesktop fd = new ForestDesktop();
			fd.Document.DocumentElement.SetAttribute( "guid", guid );
			// The stamp is written with DateTime.ToString, and the assertions compare against that
			// same string form.
			fd.Document.DocumentElement.SetAttribute( "updated", updated.ToString() );
			fd.Document.DocumentElement.SetAttribute( "name", "Grüße" );
			fd.SaveToNewFile( path );
		}

		private static string attribute( string path, string name )
		{
			XmlDocument doc = new XmlDocument();
			doc.Load( path );
			return doc.DocumentElement.GetAttribute( name );
		}

		private static Label sync( string password, string localDirectory, out ProgressBar progressBar )
		{
			Form form = new Form();
			progressBar = new ProgressBar();
			TextBox textBox = new TextBox();
			Label label = new Label();
			form.Controls.AddRange( new Control[] { progressBar, textBox, label } );
			// Nothing else is called: the constructor checks the credentials and moves the files.
			new SyncronizeForestPad( Environment.GetEnvironmentVariable( "FORESTPAD_SERVICE_URL" ), "tester", password,
				localDirectory, progressBar, textBox, label );
			return label;
		}

		[Fact]
		public void SyncMovesEachFileToWhereItIsMissingOrOlder()
		{
			string local = ForestDesktopTests.NewDataDirectory();
			string id = Guid.NewGuid().ToString( "N" );
			DateTime older = DateTime.UtcNow.AddHours( -2 );
			DateTime newer = DateTime.UtcNow.AddHours( -1 );
			// Four cases: a file only on the server, one only local, and two pairs that share a
			// name and a guid, one with the server copy an hour newer and one with the local copy
			// newer.
			writeOutline( Path.Combine( serverDirectory, id + "remote.forestPad" ), "remote" + id, older );
			writeOutline( local + id + "local.forestPad", "local" + id, older );
			writeOutline( local + id + "serverNewer.forestPad", "a" + id, older );
			writeOutline( Path.Combine( serverDirectory, id + "serverNewer.forestPad" ), "a" + id, newer );
			writeOutline( local + id + "localNewer.forestPad", "b" + id, newer );
			writeOutline( Path.Combine( serverDirectory, id + "localNewer.forestPad" ), "b" + id, older );

			ProgressBar progressBar;
			Label label = sync( "secret", local, out progressBar );

			Assert.Equal( "ForestPad Syncronized...", label.Text );
			// A finished sync leaves the progress bar at 100.
			Assert.Equal( 100, progressBar.Value );
			Assert.Equal( "remote" + id, attribute( local + id + "remote.forestPad", "guid" ) );
			Assert.Equal( "local" + id, attribute( Path.Combine( serverDirectory, id + "local.forestPad" ), "guid" ) );
			// The older local copy was replaced by the server's newer one.
			Assert.Equal( newer.ToString(), attribute( local + id + "serverNewer.forestPad", "updated" ) );
			// received files keep their non-ASCII text
			Assert.Equal( "Grüße", attribute( local + id + "remote.forestPad", "name" ) );
			Assert.Equal( "Grüße", attribute( local + id + "serverNewer.forestPad", "name" ) );
			// The newer local copy was sent up over the older server one.
			Assert.Equal( newer.ToString(), attribute( Path.Combine( serverDirectory, id + "localNewer.forestPad" ), "updated" ) );
		}

		[Fact]
		public void WrongPasswordMovesNoFile()
		{
			string local = ForestDesktopTests.NewDataDirectory();
			string id = Guid.NewGuid().ToString( "N" );
			writeOutline( Path.Combine( serverDirectory, id + "remote.forestPad" ), "remote" + id, DateTime.UtcNow );
			writeOutline( local + id + "local.forestPad", "local" + id, DateTime.UtcNow );
			// Taken before the sync, so that any file written to the server by it would show up.
			string[] serverFiles = Directory.GetFiles( serverDirectory );

			ProgressBar progressBar;
			Label label = sync( "wrong", local, out progressBar );

			Assert.Equal( "Credential check failed...", label.Text );
			// Only the local file remains: nothing was fetched from the server.
			Assert.Equal( new[] { id + "local.forestPad" }, Directory.GetFiles( local ).Select( Path.GetFileName ) );
			// The server folder's list of files is unchanged.
			Assert.Equal( serverFiles, Directory.GetFiles( serverDirectory ) );
		}
	}
}
