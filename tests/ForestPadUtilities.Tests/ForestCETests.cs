/*
 * Checks that ForestCE, the pocket edition, does the same outline jobs as the desktop class:
 * building four nested levels, renaming from a text box, searching bodies, saving, opening again
 * and deleting. It reuses the static helpers of ForestDesktopTests through the using static
 * directive.
 */
namespace ForestPadUtilities.Tests
{
	using System.Windows.Forms;
	using System.Xml;
	using Xunit;
	using static ForestDesktopTests;

	public class ForestCETests
	{
		[Fact]
		public void PocketEditionRunsTheOutlineJobs()
		{
			ForestCE ce = new ForestCE();
			Assert.Equal( 0, ce.GetForestCount() );
			Assert.NotEqual( "", ce.Document.DocumentElement.GetAttribute( "guid" ) );
			TreeView tv = new TreeView();
			TreeNode[] nodes = BuildOutline( type => ce.AddNode( type, tv ), tv );
			Assert.Equal( Pointer( nodes[ 2 ] ), Pointer( nodes[ 3 ] ).ParentNode );
			Assert.Equal( nodes[ 2 ], nodes[ 3 ].Parent );

			TextBox tb = new TextBox();
			// Only the first line becomes the name; the tab stays in the stored name but is shown
			// as a space in the view.
			tb.Text = "pocket\tleaf\r\nbody";
			ce.UpdateNode( Pointer( nodes[ 3 ] ), tb, tv );
			Assert.Equal( "pocket leaf", nodes[ 3 ].Text );
			SetBody( nodes[ 3 ], "Pocket body" );
			// Only the leaf's body holds "pocket", matched without regard to case.
			Assert.Equal( new object[] { nodes[ 3 ] }, ce.Search( "pocket", null, tv ).ToArray() );

			string path = NewDataDirectory() + "pocket.forestPad";
			ce.SaveToFile( path );
			Assert.Equal( path, ce.Filename );
			ForestCE opened = new ForestCE( path );
			Assert.True( opened.LoadForestFromFile() );
			TreeView openedTv = new TreeView();
			opened.PopulateTreeView( openedTv );
			// Forest, tree, branch, leaf: the first node four levels down.
			TreeNode leaf = openedTv.Nodes[ 0 ].Nodes[ 0 ].Nodes[ 0 ].Nodes[ 0 ];
			Assert.Equal( "pocket leaf", leaf.Text );
			Assert.Equal( "pocket\tleaf", Pointer( leaf ).Attributes[ "name" ].Value );

			openedTv.SelectedNode = leaf;
			opened.DeleteNode( leaf, openedTv );
			Assert.Empty( openedTv.Nodes[ 0 ].Nodes[ 0 ].Nodes[ 0 ].Nodes );
			// Deleting removes the XML element as well as the view node.
			Assert.Null( opened.Document.SelectSingleNode( "//leaf" ) );
			// A missing file gives false rather than an exception.
			Assert.False( new ForestCE( path + ".missing" ).LoadForestFromFile() );
		}
	}
}
