namespace Outline
{
	using System;
	using System.Windows.Forms;
	using ForestPadUtilities;

	/// <summary>
	/// Example caller of ForestPadUtilities. Usage: Outline.exe FILE FOREST TREE BRANCH LEAF
	/// Opens FILE, or starts a new outline when it doesn't exist, adds a forest, a tree, a
	/// branch and a leaf with the given names, saves, loads the file again into a TreeView
	/// and prints that tree, one node a line, indented by level.
	/// </summary>
	public class Program
	{
		public static void Main( string[] args )
		{
			ForestDesktop outline = new ForestDesktop( args[ 0 ] );
			if( !outline.LoadForestFromFile() )
			{
				outline = new ForestDesktop();
			}

			TreeView tv = new TreeView();
			TextBox tb = new TextBox();
			for( int level = 0; level < 4; level++ )
			{
				//each new node is selected, so the next level goes under it
				outline.AddNode( (ForestType) level, tv );
				tb.Text = args[ level + 1 ];
				outline.UpdateNode( ((ForestTreeNode) tv.SelectedNode.Tag).NodePointer, tb, tv );
			}
			outline.SaveToNewFile( args[ 0 ] );

			ForestDesktop saved = new ForestDesktop( args[ 0 ] );
			saved.LoadForestFromFile();
			TreeView savedTv = new TreeView();
			saved.PopulateTreeView( savedTv );
			print( savedTv.Nodes, 0 );
		}

		private static void print( TreeNodeCollection nodes, int level )
		{
			foreach( TreeNode node in nodes )
			{
				Console.WriteLine( new string( ' ', 2 * level ) + node.Text );
				print( node.Nodes, level + 1 );
			}
		}
	}
}
