/*
 * Checks the recent-files list: at most five entries, newest first, a name given again not
 * repeated, lookup by menu handle, and removal.
 */
namespace ForestPadUtilities.Tests
{
	using System.Collections;
	using System.Linq;
	using Xunit;

	public class MostRecentListTests
	{
		private static string[] filenames( MostRecentList list )
		{
			return list.GetList().Cast<MostRecentObject>().Select( mro => mro.Filename ).ToArray();
		}

		[Fact]
		public void KeepsFiveNewestFirstWithoutRepeats()
		{
			MostRecentList list = new MostRecentList();
			// "2" comes twice. The second time it is ignored and stays where it was, so the order
			// is 3, 2, 1, and adding 4, 5 and 6 pushes "1" out.
			foreach( string name in new[] { "1", "2", "3", "2", "4", "5", "6" } )
			{
				list.Add( "C:\\notes\\" + name + ".forestPad" );
			}

			Assert.Equal( new[] { "6", "5", "4", "3", "2" }.Select( n => "C:\\notes\\" + n + ".forestPad" ), filenames( list ) );
			Assert.Equal( "6.forestPad", ((MostRecentObject) list.GetList()[ 0 ]).DisplayName );
			// A name with no folder comes back unchanged.
			Assert.Equal( "plain", list.GetDisplayName( "plain" ) );
		}

		[Fact]
		public void FindsByMenuHandleAndRemoves()
		{
			MostRecentList list = new MostRecentList();
			// GetList then starts with b.forestPad, the last name given, as the handle lookups and
			// the remaining a.forestPad show.
			list.SetList( new ArrayList { "a.forestPad", "b.forestPad" } );
			ArrayList entries = list.GetList();
			((MostRecentObject) entries[ 0 ]).MenuHandle = 7;

			Assert.Same( entries[ 0 ], list.GetMostRecentObjectByMenuHandle( 7 ) );
			Assert.Equal( "b.forestPad", list.GetFilenameByMenuHandle( 7 ) );
			Assert.Null( list.GetMostRecentObjectByMenuHandle( 8 ) );
			// An unknown handle gives null for the object and an empty string for the file name.
			Assert.Equal( "", list.GetFilenameByMenuHandle( 8 ) );

			list.Remove( list.GetMostRecentObjectByMenuHandle( 7 ) );
			Assert.Equal( new[] { "a.forestPad" }, filenames( list ) );
		}
	}
}
