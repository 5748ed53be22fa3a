// WinForms under Mono is not safe to use from several threads at once, so test classes run one at a time
[assembly: Xunit.CollectionBehavior( DisableTestParallelization = true )]

namespace ForestPadUtilities.Tests
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Windows.Forms;
	using System.Xml;
	using Xunit;

	/// <summary>
	/// Tests for ForestDesktop that drive it through a TreeView and TextBox without showing any
	/// form; the static helpers are shared with ForestCETests.
	/// </summary>
	public class ForestDesktopTests
	{
		/// <summary>
		/// Adds a forest, a tree, a branch and a leaf, each under the one before.
		/// </summary>
		internal static TreeNode[] BuildOutline( Func<ForestType, bool> addNode, TreeView tv )
		{
			// ForestType values 0 to 3 are taken in order as forest, tree, branch and leaf, as the
			// element names checked below show.
			TreeNode[] nodes = new TreeNode[ 4 ];
			for( int level = 0; level < 4; level++ )
			{
				Assert.True( addNode( (ForestType) level ) );
				// Reading SelectedNode relies on AddNode selecting the node it has just made,
				// which is also what puts the next level under it.
				nodes[ level ] = tv.SelectedNode;
			}
			return nodes;
		}

		/// <summary>
		/// Writes a body into the node's data CDATA, as a caller does.
		/// </summary>
		internal static void SetBody( TreeNode node, string body )
		{
			((XmlCDataSection) ((ForestTreeNode) node.Tag).NodePointer[ "data" ].FirstChild).Data = body;
		}

		internal static XmlNode Pointer( TreeNode node )
		{
			// Every view node in these tests carries a ForestTreeNode in its Tag, whose
			// NodePointer is the matching XML element.
			return ((ForestTreeNode) node.Tag).NodePointer;
		}

		/// <summary>
		/// A fresh data folder, given with a trailing backslash as the library joins paths.
		/// </summary>
		internal static string NewDataDirectory()
		{
			// A GUID folder name keeps each test's files apart in the shared temp directory.
			string dir = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );
			Directory.CreateDirectory( dir );
			return dir + "\\";
		}

		[Fact]
		public void NewOutlineHasStampedRootAndNoForests()
		{
			// A new outline already has a root stamped with guid, created and updated, and no
			// forests under it.
			ForestDesktop fd = new ForestDesktop();
			XmlElement root = fd.Document.DocumentElement;

			Guid guid;
			Assert.True( Guid.TryParse( root.GetAttribute( "guid" ), out guid ) );
			Assert.NotEqual( "", root.GetAttribute( "created" ) );
			Assert.NotEqual( "", root.GetAttribute( "updated" ) );
			Assert.Equal( 0, fd.GetForestCount() );
			// Two new outlines get different guids.
			Assert.NotEqual( root.GetAttribute( "guid" ), new ForestDesktop().Document.DocumentElement.GetAttribute( "guid" ) );
		}

		[Fact]
		public void AddNodeNestsEachLevelInXmlAndView()
		{
			ForestDesktop fd = new ForestDesktop();
			TreeView tv = new TreeView();
			TreeNode[] nodes = BuildOutline( type => fd.AddNode( type, tv ), tv );

			string[] names = { "forest", "tree", "branch", "leaf" };
			for( int level = 0; level < 4; level++ )
			{
				XmlNode xn = Pointer( nodes[ level ] );
				Assert.Equal( names[ level ], xn.Name );
				Assert.Equal( "data", xn.FirstChild.Name );
				// Forests hang directly under the document root, and in the view they are
				// top-level nodes, so their Parent is null.
				Assert.Equal( level == 0 ? fd.Document.DocumentElement : Pointer( nodes[ level - 1 ] ), xn.ParentNode );
				Assert.Equal( level == 0 ? null : nodes[ level - 1 ], nodes[ level ].Parent );
				// Images come in pairs per level: 2 × level when not selected, one more when
				// selected, e.g. a leaf (level 3) uses 6 and 7.
				Assert.Equal( 2 * level, nodes[ level ].ImageIndex );
				Assert.Equal( 2 * level + 1, nodes[ level ].SelectedImageIndex );
			}

			// a tree added with a leaf selected goes into the leaf's forest
			Assert.True( fd.AddNode( ForestType.Tree, tv ) );
			Assert.Equal( nodes[ 0 ], tv.SelectedNode.Parent );
			Assert.Equal( Pointer( nodes[ 0 ] ), Pointer( tv.SelectedNode ).ParentNode );

			// On an empty view a tree has no forest to go into, and AddNode reports false.
			Assert.False( new ForestDesktop().AddNode( ForestType.Tree, new TreeView() ) );
		}

		[Fact]
		public void UpdateNodeNamesFromFirstLineAndStampsDates()
		{
			ForestDesktop fd = new ForestDesktop();
			TreeView tv = new TreeView();
			fd.AddNode( ForestType.Forest, tv );
			XmlNode xn = Pointer( tv.SelectedNode );
			// Both stamps are set to "old" so the assertions can see UpdateNode restamp the node
			// and the root.
			xn.Attributes[ "updated" ].Value = "old";
			fd.Document.DocumentElement.Attributes[ "updated" ].Value = "old";

			TextBox tb = new TextBox();
			tb.Multiline = true;
			// The name is the text before the first CRLF: "My\tforest"; the body line is not part
			// of it.
			tb.Text = "My\tforest\r\nbody text";
			fd.UpdateNode( xn, tb, tv );

			// The tab is kept in the attribute and in NodeName, while the view's Text shows it as
			// a space.
			Assert.Equal( "My\tforest", xn.Attributes[ "name" ].Value );
			Assert.Equal( "My forest", tv.SelectedNode.Text );
			Assert.Equal( "My\tforest", ((ForestTreeNode) tv.SelectedNode.Tag).NodeName );
			Assert.NotEqual( "old", xn.Attributes[ "updated" ].Value );
			Assert.Equal( xn.Attributes[ "updated" ].Value, ((ForestTreeNode) tv.SelectedNode.Tag).NodeUpdated );
			Assert.NotEqual( "old", fd.Document.DocumentElement.Attributes[ "updated" ].Value );

			// With no line break the whole text becomes the name.
			tb.Text = "single line";
			fd.UpdateNode( xn, tb, tv );
			Assert.Equal( "single line", xn.Attributes[ "name" ].Value );
		}

		[Fact]
		public void DeleteNodeRemovesOnlyThatNode()
		{
			ForestDesktop fd = new ForestDesktop();
			TreeView tv = new TreeView();
			TreeNode[] nodes = BuildOutline( type => fd.AddNode( type, tv ), tv );
			// With the first leaf selected, a leaf goes beside it in the same branch, and then a
			// tree goes into the forest.
			fd.AddNode( ForestType.Leaf, tv );
			TreeNode secondLeaf = tv.SelectedNode;
			fd.AddNode( ForestType.Tree, tv );
			TreeNode secondTree = tv.SelectedNode;

			tv.SelectedNode = nodes[ 3 ];
			fd.DeleteNode( nodes[ 3 ], tv );
			Assert.Equal( new[] { secondLeaf }, nodes[ 2 ].Nodes.Cast<TreeNode>() );
			// The XML children still begin with the data element, followed by the surviving leaf
			// only.
			Assert.Equal( new[] { Pointer( nodes[ 2 ] ).FirstChild, Pointer( secondLeaf ) }, Pointer( nodes[ 2 ] ).ChildNodes.Cast<XmlNode>() );

			tv.SelectedNode = nodes[ 1 ];
			fd.DeleteNode( nodes[ 1 ], tv );
			Assert.Equal( new[] { secondTree }, nodes[ 0 ].Nodes.Cast<TreeNode>() );
			Assert.Equal( new[] { Pointer( nodes[ 0 ] ).FirstChild, Pointer( secondTree ) }, Pointer( nodes[ 0 ] ).ChildNodes.Cast<XmlNode>() );

			tv.SelectedNode = nodes[ 0 ];
			// Deleting the last forest empties the view and leaves no forests in the document.
			fd.DeleteNode( nodes[ 0 ], tv );
			Assert.Empty( tv.Nodes );
			Assert.Equal( 0, fd.GetForestCount() );
		}

		[Fact]
		public void SearchFindsBodiesIgnoringCaseInOrder()
		{
			ForestDesktop fd = new ForestDesktop();
			TreeView tv = new TreeView();
			TreeNode[] nodes = BuildOutline( type => fd.AddNode( type, tv ), tv );
			// Against "aPPle" the bodies "an Apple", "APPLES" and "crab apple" match without
			// regard to case, and "pear" does not; the results follow the tree's order.
			SetBody( nodes[ 0 ], "an Apple" );
			SetBody( nodes[ 1 ], "pear" );
			SetBody( nodes[ 2 ], "APPLES" );
			SetBody( nodes[ 3 ], "crab apple" );

			ArrayList found = fd.Search( "aPPle", null, tv );

			Assert.Equal( new object[] { nodes[ 0 ], nodes[ 2 ], nodes[ 3 ] }, found.ToArray() );
			// No match yields an empty list, not null.
			Assert.Empty( fd.Search( "plum", null, tv ) );
		}

		[Fact]
		public void MovePutsDraggedNodeBeforeDestination()
		{
			ForestDesktop fd = new ForestDesktop();
			TreeView tv = new TreeView();
			TreeNode[] nodes = BuildOutline( type => fd.AddNode( type, tv ), tv );
			fd.AddNode( ForestType.Leaf, tv );
			TreeNode secondLeaf = tv.SelectedNode;
			// Forests added with a leaf selected still land at the root, after the first forest.
			fd.AddNode( ForestType.Forest, tv );
			TreeNode secondForest = tv.SelectedNode;
			fd.AddNode( ForestType.Forest, tv );
			TreeNode thirdForest = tv.SelectedNode;

			// dragged down onto the third forest, the first lands before it, expanded
			fd.MoveForestNode( thirdForest, nodes[ 0 ], tv );
			// MoveForestNode takes the destination first and the dragged node second; the first
			// forest leaves its place and goes before the third, giving second, first, third.
			XmlNode[] forests = { Pointer( secondForest ), Pointer( nodes[ 0 ] ), Pointer( thirdForest ) };
			Assert.Equal( forests, fd.Document.DocumentElement.ChildNodes.Cast<XmlNode>() );
			Assert.Equal( forests, tv.Nodes.Cast<TreeNode>().Select( Pointer ) );
			// Index 1 is the moved forest, now expanded, while the destination stays collapsed.
			Assert.True( tv.Nodes[ 1 ].IsExpanded );
			Assert.False( thirdForest.IsExpanded );

			XmlNode branch = Pointer( nodes[ 2 ] );
			// The branch's leaves under the moved forest: the first leaf, then the second.
			TreeNodeCollection leaves = tv.Nodes[ 1 ].Nodes[ 0 ].Nodes[ 0 ].Nodes;
			// Dragging the second leaf onto the first puts it before the first in both the XML and
			// the view.
			fd.MoveLeafNode( leaves[ 0 ], leaves[ 1 ], tv );
			XmlNode[] moved = { branch.FirstChild, Pointer( secondLeaf ), Pointer( nodes[ 3 ] ) };
			Assert.Equal( moved, branch.ChildNodes.Cast<XmlNode>() );
			// The view lists only the leaves, so the data element at the head of the XML children
			// is skipped.
			Assert.Equal( moved.Skip( 1 ), leaves.Cast<TreeNode>().Select( Pointer ) );

			// a leaf dropped on a branch changes nothing
			fd.MoveLeafNode( tv.Nodes[ 1 ].Nodes[ 0 ].Nodes[ 0 ], leaves[ 1 ], tv );
			// Both orders are unchanged.
			Assert.Equal( moved, branch.ChildNodes.Cast<XmlNode>() );
			Assert.Equal( moved.Skip( 1 ), leaves.Cast<TreeNode>().Select( Pointer ) );
		}

		[Fact]
		public void SavedOutlineOpensAsTheSameTree()
		{
			string dir = NewDataDirectory();
			string path = dir + "outline.forestPad";
			ForestDesktop fd = new ForestDesktop();
			TreeView tv = new TreeView();
			TreeNode[] nodes = BuildOutline( type => fd.AddNode( type, tv ), tv );
			TextBox tb = new TextBox();
			tb.Text = "leaf\tname";
			fd.UpdateNode( Pointer( nodes[ 3 ] ), tb, tv );
			SetBody( nodes[ 3 ], "body" );
			// SaveToNewFile also records the path as the outline's Filename.
			fd.SaveToNewFile( path );
			Assert.Equal( path, fd.Filename );

			ForestDesktop opened = new ForestDesktop( path );
			Assert.True( opened.LoadForestFromFile() );
			TreeView openedTv = new TreeView();
			opened.PopulateTreeView( openedTv );

			// Saving and loading give back the very same XML text.
			Assert.Equal( fd.Document.OuterXml, opened.Document.OuterXml );
			Assert.Equal( 1, opened.GetForestCount() );
			TreeNode leaf = openedTv.Nodes[ 0 ].Nodes[ 0 ].Nodes[ 0 ].Nodes[ 0 ];
			Assert.Equal( "leaf name", leaf.Text );
			// On loading, the image index is worked out from the leaf's level: 2 × 3 = 6.
			Assert.Equal( 6, leaf.ImageIndex );
			Assert.Equal( ForestType.Leaf, ((ForestTreeNode) leaf.Tag).NodeType );
			// The node's guid survives the round trip.
			Assert.Equal( ((ForestTreeNode) nodes[ 3 ].Tag).NodeGuid, ((ForestTreeNode) leaf.Tag).NodeGuid );
			// "BODY" finds the leaf's "body" without regard to case, and only that node.
			Assert.Single( opened.Search( "BODY", null, openedTv ) );

			// a second save with Backup keeps the old copy in the backup folder
			string before = File.ReadAllText( path );
			opened.AddNode( ForestType.Forest, openedTv );
			// The last two arguments turn the backup on and name the folder under which the backup
			// folder is made.
			opened.SaveToExistingFile( path, true, dir );
			string[] backups = Directory.GetFiles( dir + "backup" );
			// One save with Backup leaves exactly one backup file.
			Assert.Single( backups );
			Assert.Equal( before, File.ReadAllText( backups[ 0 ] ) );
			// The backup keeps the outline extension.
			Assert.EndsWith( ".forestPad", backups[ 0 ] );
			ForestDesktop reopened = new ForestDesktop( path );
			Assert.True( reopened.LoadForestFromFile() );
			Assert.Equal( 2, reopened.GetForestCount() );

			// so does a lowercase extension in a folder named like an outline; on a thread of its
			// own, since a failed save waits on a message box
			Directory.CreateDirectory( dir + "old.forestPad" );
			string otherPath = dir + "old.forestPad\\other.forestpad";
			opened.SaveToNewFile( otherPath );
			opened.AddNode( ForestType.Forest, openedTv );
			// A background thread can't keep the test process alive if a message box does block
			// it.
			Thread save = new Thread( () => opened.SaveToExistingFile( otherPath, true, dir ) );
			save.IsBackground = true;
			save.Start();
			// Finishing within ten seconds shows that the save did not wait on a message box.
			Assert.True( save.Join( 10000 ) );
			// The second backup sits beside the first in the same backup folder.
			Assert.Equal( 2, Directory.GetFiles( dir + "backup" ).Length );
			ForestDesktop other = new ForestDesktop( otherPath );
			Assert.True( other.LoadForestFromFile() );
			// One forest from the load plus two added before the two saves makes three.
			Assert.Equal( 3, other.GetForestCount() );

			// A missing file gives false rather than an exception.
			Assert.False( new ForestDesktop( dir + "missing.forestPad" ).LoadForestFromFile() );
		}
	}
}
