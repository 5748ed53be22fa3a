/*
 * Keeps one ForestPad XML document and its file path, and mirrors that document into a WinForms
 * TreeView up to four levels deep: forest, tree, branch and leaf, each element carrying a data
 * child that holds a CDATA section. Every TreeNode built here gets a ForestTreeNode tag from
 * setTreeViewTag, and its NodePointer is the XmlNode the view node shows. Adding, moving, deleting
 * and searching reach the XML through that pointer, so the view and the document change together.
 * The parameterless constructor starts from an embedded template. The filename constructor leaves
 * the document empty until LoadForestFromFile runs, and PopulateTreeView must then be called to
 * fill the view. Saving writes the whole document and records the path only when the write
 * succeeds.
 */
namespace ForestPadUtilities
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Xml;
	using System.Reflection;
	using System.Windows.Forms;
	
	/// <summary>
	/// The ForestDesktop object maintains the information about
	/// the current ForestPad-formatted file.
	/// </summary>
	public class ForestDesktop
	{
		/// <summary>
		/// Path of the backing file. It is "" for a new desktop and is set only after a successful
		/// save.
		/// </summary>
		private string filename;
		/// <summary>
		/// Created once per desktop and never replaced; XmlDocument.Load replaces its content in
		/// place, so the Document property keeps returning the same instance.
		/// </summary>
		private XmlDocument document;

		public string Filename
		{
			get{ return this.filename; }
			set{ this.filename = value; }
		}
		public XmlDocument Document
		{
			// Callers get the live document, so any edit they make is what the next save writes.
			get{ return this.document;  }
		}

		public ForestDesktop()
		{
			this.filename = "";

			this.document = new XmlDocument();

			using( Stream template = Assembly.GetExecutingAssembly().GetManifestResourceStream("ForestPadUtilities.Default.forestPad") )
			{
				// The embedded template supplies the root element that the attributes below are
				// added to.
				this.document.Load( template );
			}

			// SetAttributeNode replaces an attribute of the same name, so each new desktop gets
			// its own guid and times even if the template already carries these attributes.
			XmlAttribute guid = document.CreateAttribute( "guid" );
			guid.Value = System.Guid.NewGuid().ToString();
			this.document.DocumentElement.SetAttributeNode( guid );

			XmlAttribute createdAttribute = document.CreateAttribute( "created" );
			// Times are stored in UTC and formatted with DateTime.ToString, so the text follows
			// the current culture; every timestamp in this class is written the same way.
			createdAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
			this.document.DocumentElement.SetAttributeNode( createdAttribute );

			XmlAttribute updatedAttribute = document.CreateAttribute( "updated" );
			updatedAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
			this.document.DocumentElement.SetAttributeNode( updatedAttribute );

		}

		/// <summary>
		/// No load happens here, and DocumentElement stays null until LoadForestFromFile succeeds,
		/// so calls that walk the root must come after it.
		/// </summary>
		public ForestDesktop( string Filename )
		{
			this.filename = Filename;

			this.document = new XmlDocument();
		}
		
		/// <summary>
		/// A missing file returns false without a message, while a file that fails to parse shows a
		/// message and also returns false.
		/// </summary>
		public bool LoadForestFromFile()
		{
			bool result = false;

			if( File.Exists( this.filename ) )
			{
				try
				{
					//load xml file from filename into document
					this.document.Load( this.filename );
					result = true;
				}
				catch
				{
					MessageBox.Show( "File could not be loaded." );
				}
			}
			return result;
		}

		/// <summary>
		/// Builds the new element with an empty name, a fresh guid, created and updated times, and
		/// a leading data child holding an empty CDATA section. It then builds the matching
		/// TreeNode, attaches both under the right ancestor of the selection and selects the new
		/// node. Any exception is swallowed and the result is false.
		/// </summary>
		public bool AddNode( ForestType NodeType, TreeView CurrentTreeView )
		{
			bool result = false;

			XmlNode currentNode = null;

			switch( NodeType )
			{
				// A forest needs no selection and is always appended as the last child of the
				// root.
				case ForestType.Forest:
					try
					{
						XmlNode forestElement = this.document.CreateElement( "forest" );
						XmlAttribute forestName = this.document.CreateAttribute( "name" );
						forestName.Value = "";
						forestElement.Attributes.Append( forestName );
						XmlAttribute guid = this.document.CreateAttribute( "guid" );
						guid.Value = System.Guid.NewGuid().ToString();
						forestElement.Attributes.Append( guid );
						XmlAttribute createdAttribute = this.document.CreateAttribute( "created" );
						createdAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						XmlAttribute updatedAttribute = this.document.CreateAttribute( "updated" );
						updatedAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						forestElement.Attributes.Append( createdAttribute );
						forestElement.Attributes.Append( updatedAttribute );
						XmlNode dataNode = this.document.CreateElement( "data" );
						XmlCDataSection CData = this.document.CreateCDataSection( "" );
						dataNode.AppendChild( CData );
						// PrependChild keeps data as the first child. PopulateTreeView skips
						// children named data, and searchXmlNode reads them.
						forestElement.PrependChild( dataNode );
						this.document.DocumentElement.AppendChild( forestElement );
						
						//find forestTreeView and add node
						TreeNode newTreeNode = new TreeNode( forestName.Value );
						// The image pairs are 0/1 forest, 2/3 tree, 4/5 branch and 6/7 leaf, the
						// same pairs that PopulateTreeView uses, so the two must be changed
						// together.
						newTreeNode.ImageIndex = 0;
						newTreeNode.SelectedImageIndex = 1;
						// This must run after the attributes are appended, because setTreeViewTag
						// reads name, guid, created and updated, and a missing one throws.
						setTreeViewTag( newTreeNode, forestElement, ForestType.Forest );
						CurrentTreeView.Nodes.Add( newTreeNode );
						
						CurrentTreeView.SelectedNode = newTreeNode;

						result = true;						
					}
					catch
					{
						//do nothing
					}
					break;
				case ForestType.Tree:
					try
					{
						// With nothing selected, SelectedNode is null and this throws. The catch
						// below then leaves the result false with nothing added.
						currentNode = ((ForestTreeNode) CurrentTreeView.SelectedNode.Tag).NodePointer;
						
						XmlNode treeElement = this.document.CreateElement( "tree" );
						XmlAttribute treeName = this.document.CreateAttribute( "name" );
						treeName.Value = "";
						treeElement.Attributes.Append( treeName );
						XmlAttribute guid = this.document.CreateAttribute( "guid" );
						guid.Value = System.Guid.NewGuid().ToString();
						treeElement.Attributes.Append( guid );
						XmlAttribute createdAttribute = this.document.CreateAttribute( "created" );
						createdAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						XmlAttribute updatedAttribute = this.document.CreateAttribute( "updated" );
						updatedAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						treeElement.Attributes.Append( createdAttribute );
						treeElement.Attributes.Append( updatedAttribute );

						XmlNode dataNode = this.document.CreateElement( "data" );
						XmlCDataSection CData = this.document.CreateCDataSection( "" );
						dataNode.AppendChild( CData );
						treeElement.PrependChild( dataNode );
						
						//find forestTreeView and add node						
						TreeNode newTreeNode = new TreeNode( treeName.Value );
						newTreeNode.ImageIndex = 2;
						newTreeNode.SelectedImageIndex = 3;
						setTreeViewTag( newTreeNode, treeElement, ForestType.Tree );
						

						// The new tree goes under the forest that holds the selection. For a
						// selected leaf, three ParentNode steps in the XML and three Parent steps
						// in the view reach that forest, and the two climbs must stay the same
						// length.
						switch( ((ForestTreeNode) CurrentTreeView.SelectedNode.Tag).NodeType )
						{
							case ForestType.Forest:
								currentNode.AppendChild( treeElement );
								CurrentTreeView.SelectedNode.Nodes.Add( newTreeNode );
								break;
							case ForestType.Tree:
								// A selected tree gets its new sibling as the last child of the
								// same forest, not directly after the selection.
								currentNode.ParentNode.AppendChild( treeElement );
								CurrentTreeView.SelectedNode.Parent.Nodes.Add( newTreeNode );
								break;
							case ForestType.Branch:
								currentNode.ParentNode.ParentNode.AppendChild( treeElement );
								CurrentTreeView.SelectedNode.Parent.Parent.Nodes.Add( newTreeNode );
								break;
							case ForestType.Leaf:
								currentNode.ParentNode.ParentNode.ParentNode.AppendChild( treeElement );
								CurrentTreeView.SelectedNode.Parent.Parent.Parent.Nodes.Add( newTreeNode );
								break;
						}
																		
						CurrentTreeView.SelectedNode = newTreeNode;

						result = true;						
					}
					catch
					{
						//do nothing
					}
					break;
				case ForestType.Branch:
					try
					{
						currentNode = ((ForestTreeNode) CurrentTreeView.SelectedNode.Tag).NodePointer;
						
						XmlNode branchElement = this.document.CreateElement( "branch" );
						XmlAttribute branchName = this.document.CreateAttribute( "name" );
						branchName.Value = "";
						branchElement.Attributes.Append( branchName );
						XmlAttribute guid = this.document.CreateAttribute( "guid" );
						guid.Value = System.Guid.NewGuid().ToString();
						branchElement.Attributes.Append( guid );
						XmlAttribute createdAttribute = this.document.CreateAttribute( "created" );
						createdAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						XmlAttribute updatedAttribute = this.document.CreateAttribute( "updated" );
						updatedAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						branchElement.Attributes.Append( createdAttribute );
						branchElement.Attributes.Append( updatedAttribute );
						
						XmlNode dataNode = this.document.CreateElement( "data" );
						XmlCDataSection CData = this.document.CreateCDataSection( "" );
						dataNode.AppendChild( CData );
						branchElement.PrependChild( dataNode );			
						
						//find forestTreeView and add node						
						TreeNode newTreeNode = new TreeNode( branchName.Value );
						newTreeNode.ImageIndex = 4;
						newTreeNode.SelectedImageIndex = 5;
						setTreeViewTag( newTreeNode, branchElement, ForestType.Branch );						

						// A selected forest has no place for a branch, so nothing is added and the
						// result stays false.
						switch( ((ForestTreeNode) CurrentTreeView.SelectedNode.Tag).NodeType )
						{
							case ForestType.Tree:
								// A selected tree receives the branch as its own last child;
								// deeper selections climb to their tree.
								currentNode.AppendChild( branchElement );
								CurrentTreeView.SelectedNode.Nodes.Add( newTreeNode );
								break;
							case ForestType.Branch:
								currentNode.ParentNode.AppendChild( branchElement );
								CurrentTreeView.SelectedNode.Parent.Nodes.Add( newTreeNode );
								break;
							case ForestType.Leaf:
								currentNode.ParentNode.ParentNode.AppendChild( branchElement );
								CurrentTreeView.SelectedNode.Parent.Parent.Nodes.Add( newTreeNode );
								break;
							default:
								return result;
						}

						CurrentTreeView.SelectedNode = newTreeNode;

						result = true;
					}
					catch
					{
						//do nothing
					}
					break;
				case ForestType.Leaf:
					try
					{
						currentNode = ((ForestTreeNode) CurrentTreeView.SelectedNode.Tag).NodePointer;

						XmlNode leafElement = this.document.CreateElement( "leaf" );
						XmlAttribute leafName = this.document.CreateAttribute( "name" );
						leafName.Value = "";
						leafElement.Attributes.Append( leafName );
						XmlAttribute guid = this.document.CreateAttribute( "guid" );
						guid.Value = System.Guid.NewGuid().ToString();
						leafElement.Attributes.Append( guid );
						XmlAttribute createdAttribute = this.document.CreateAttribute( "created" );
						createdAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						XmlAttribute updatedAttribute = this.document.CreateAttribute( "updated" );
						updatedAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						leafElement.Attributes.Append( createdAttribute );
						leafElement.Attributes.Append( updatedAttribute );

						XmlNode dataNode = this.document.CreateElement( "data" );
						XmlCDataSection CData = this.document.CreateCDataSection( "" );
						dataNode.AppendChild( CData );
						leafElement.PrependChild( dataNode );
						
						//find forestTreeView and add node						
						TreeNode newTreeNode = new TreeNode( leafName.Value );
						newTreeNode.ImageIndex = 6;
						newTreeNode.SelectedImageIndex = 7;

						setTreeViewTag( newTreeNode, leafElement, ForestType.Leaf );

						// Only a branch or a leaf selection attaches the new leaf. Other
						// selections add nothing, in the same way.
						switch( ((ForestTreeNode) CurrentTreeView.SelectedNode.Tag).NodeType )
						{
							case ForestType.Branch:
								// A selected branch receives the leaf directly, and a selected
								// leaf passes it to its branch.
								currentNode.AppendChild( leafElement );
								CurrentTreeView.SelectedNode.Nodes.Add( newTreeNode );
								break;
							case ForestType.Leaf:
								currentNode.ParentNode.AppendChild( leafElement );
								CurrentTreeView.SelectedNode.Parent.Nodes.Add( newTreeNode );
								break;
							default:
								return result;
						}

						CurrentTreeView.SelectedNode = newTreeNode;

						result = true;	
					}
					catch
					{
						//do nothing
					}
					
					break;
			}
			return result;
		}

		/// <summary>
		/// ForestPadDataDirectory is joined by plain concatenation, so it must end with a
		/// backslash. The backup copy is taken before Save because Save overwrites the file being
		/// copied.
		/// </summary>
		public void SaveToExistingFile(string FullPath, bool Backup, string ForestPadDataDirectory )
		{
			try
			{
				if( Backup )
				{
					//make sure backup folder exists, if not create it
					if( !Directory.Exists( ForestPadDataDirectory + "backup\\" ) )
					{
						Directory.CreateDirectory( ForestPadDataDirectory + "backup\\" );
					}

					//filenames are as follows:
					//"Directory"\"filename"_"current date time"_Backup.forestPad
					//
					//backups are saved in the "fourestpAD_data directory"\backup\

					//create a copy of the original file stamped with the current date
					DateTime now = DateTime.Now;
					// Parts have no zero padding, so one-digit values take one character: hour 9,
					// minute 5, second 7 and millisecond 30 give 95730 after the underscore.
					string shortDate = now.Month.ToString() + now.Day.ToString() + now.Year.ToString() + "_" +
						now.Hour.ToString() + now.Minute.ToString() + now.Second.ToString() + now.Millisecond.ToString();
					
					//filename and directory which to put to the back directory
					int lastslash = FullPath.LastIndexOf( "\\" );
					// The last ".forestPad", in any case, is taken as the extension, so a folder named
					// like an outline does not count. With none after the last backslash the length is
					// zero or negative and Substring throws, so no backup is made and the save is
					// skipped. For "C:\n\a.forestPad", lastslash is 4, the extension starts at 6, the
					// length is 2, and the result is "\a", keeping the slash.
					int extensionlength = FullPath.LastIndexOf( ".forestPad", StringComparison.OrdinalIgnoreCase ) - lastslash;
					string filenameToBackup = FullPath.Substring( lastslash, extensionlength ); 

					// File.Copy is called without the overwrite flag, so it throws if the target
					// already exists. The catch then shows the error, and the save below does not
					// run.
					File.Copy( FullPath, ForestPadDataDirectory + "backup\\" + filenameToBackup + "_" + shortDate + ".forestPad" );
				}

				// The path is recorded only after Save returns, so a failed write keeps the old
				// filename.
				this.document.Save( FullPath );
				this.filename = FullPath;
			}
			catch( Exception e )
			{
				MessageBox.Show( e.ToString() );
			}
		}

		/// <summary>
		/// Writes without making a backup. On error it shows the exception text and keeps the
		/// previous filename.
		/// </summary>
		public void SaveToNewFile(string FullPath)
		{
			try
			{
				this.document.Save( FullPath );
				this.filename = FullPath;
			}
			catch(Exception e)
			{
				MessageBox.Show( e.ToString() );
			}
		}

		/// <summary>
		/// The tag keeps string copies of the attributes taken at this moment, which is why
		/// UpdateNodeName and UpdateNodeDate write NodeName and NodeUpdated themselves.
		/// </summary>
		private void setTreeViewTag( TreeNode tn, XmlNode xn, ForestType type )
		{
			ForestTreeNode ftn = new ForestTreeNode();
			ftn.NodeType = type;
			ftn.NodeName = xn.Attributes["name"].Value;
			ftn.NodeGuid = xn.Attributes["guid"].Value;
			ftn.NodeCreated = xn.Attributes["created"].Value;
			ftn.NodeUpdated = xn.Attributes["updated"].Value;
			ftn.NodePointer = xn;
			tn.Tag = ftn;
		}

		/// <summary>
		/// Only the label is changed; the name stored in the XML keeps its tabs.
		/// </summary>
		private string cleanTreeViewNodeName( string NodeName )
		{
			//tabs show up as squares in the treeview control
			return NodeName.Replace( "\t", " " );
		}

		/// <summary>
		/// Writes the name, then stamps the node and the root, and finally sets the root's updated
		/// time again with a fresh clock reading.
		/// </summary>
		public void UpdateNode( XmlNode SelectedNode, TextBox Tb, TreeView Tv )
		{
			UpdateNodeName( SelectedNode, Tb, Tv );
			UpdateNodeDate( SelectedNode, Tv );
			UpdateForestPadUpdatedDate();
		}

		/// <summary>
		/// Tv.SelectedNode must be the view node for SelectedNode. The method does not check this
		/// and writes the label and tag of whatever node is selected.
		/// </summary>
		public void UpdateNodeName( XmlNode SelectedNode, TextBox Tb, TreeView Tv )
		{
			//we don't want to save the carriage return, so remove it
			string nameToSave = "";
			// Character 13 is the carriage return, and the text is cut at the first one:
			// "Notes\r\nmore" saves "Notes", while text without one is saved whole.
			int loc = Tb.Text.IndexOf( Convert.ToChar( 13 ) );
			if( loc != -1 )
			{
				nameToSave = Tb.Text.Substring( 0, loc );
				SelectedNode.Attributes[ "name" ].Value = nameToSave;

				Tv.SelectedNode.Text = cleanTreeViewNodeName( nameToSave );
					//replace all tabs in name because they show up as a square box.

				((ForestTreeNode)Tv.SelectedNode.Tag).NodeName = nameToSave;
			}
			else
			{
				nameToSave = Tb.Text;
				SelectedNode.Attributes[ "name" ].Value = nameToSave;

				Tv.SelectedNode.Text = cleanTreeViewNodeName( nameToSave );
					//replace all tabs in name because they show up as a square box.

				((ForestTreeNode)Tv.SelectedNode.Tag).NodeName = nameToSave;
			}
		}

		public void UpdateNodeDate( XmlNode SelectedNode, TreeView Tv)
		{
			// One clock reading is used so the node attribute, the tag and the root's updated
			// value all match.
			DateTime updated = DateTime.Now;
			SelectedNode.Attributes[ "updated" ].Value = updated.ToUniversalTime().ToString();
			
			((ForestTreeNode)Tv.SelectedNode.Tag).NodeUpdated = updated.ToUniversalTime().ToString();

			document.DocumentElement.Attributes["updated"].Value = updated.ToUniversalTime().ToString();
		}

		public void UpdateForestPadUpdatedDate()
		{
			this.document.DocumentElement.Attributes["updated"].Value = DateTime.Now.ToUniversalTime().ToString();
		}

		/// <summary>
		/// Counts every child node of the root, so a non-element child such as an XML comment is
		/// counted as well.
		/// </summary>
		public int GetForestCount()
		{
			int result = 0;
			foreach( XmlNode xn in this.document.DocumentElement.ChildNodes )
			{
				//count
				result += 1;
			}
			return result;
		}

		public void MoveForestNode( TreeNode DestinationNode, TreeNode DraggedNode, TreeView Tv )
		{
			//treenode positions
			int DestinationNodePosition = Tv.Nodes.IndexOf( DestinationNode );

			//xml positions
			XmlNode DraggedXmlNode =
				((ForestTreeNode)Tv.Nodes[ Tv.Nodes.IndexOf( DraggedNode ) ].Tag).NodePointer;
			XmlNode DestinationXmlNode = 
				((ForestTreeNode)Tv.Nodes[ Tv.Nodes.IndexOf( DestinationNode ) ].Tag).NodePointer;
			
			try
			{
				//XPath style search query to find the forest node
				string query  = "//forest[@guid='" + 
						((ForestTreeNode)Tv.Nodes[ Tv.Nodes.IndexOf( DestinationNode ) ].Tag).NodeGuid + "']";
				// Finds the destination forest by its guid; the dragged forest is then placed
				// before it.
				XmlNode searchNode = document.SelectSingleNode( query );

				//insert the dragged node before the destination node
				this.document.DocumentElement.InsertBefore(DraggedXmlNode, searchNode);
				
				//insert the dragged node before the destination node
				TreeNode movedNode = (TreeNode) DraggedNode.Clone();
				// The view copies the XML move with a clone insert and a removal. For [A,B,C] with
				// A dropped on C, the index is 2, the insert gives [A,B,A',C] and the removal
				// gives [B,A',C], which matches the XML order [B,A,C].
				Tv.Nodes.Insert( DestinationNodePosition, movedNode );
				//remove the old dragged node
				Tv.Nodes.Remove( DraggedNode );

				// The moved view node is expanded after the move.
				movedNode.ExpandAll();
			}
			catch( Exception e )
			{
				MessageBox.Show( e.ToString() );
			}
		}

		/// <summary>
		/// Moves a dragged tree before a destination tree. Because the insert happens under the
		/// destination's parent, a tree dropped on a tree in another forest moves into that forest.
		/// </summary>
		public void MoveTreeNode( TreeNode DestinationNode, TreeNode DraggedNode, TreeView Tv )
		{
			//validate which type we are actually moving
			if( ((ForestTreeNode)DestinationNode.Tag).NodeType == ForestType.Forest )
			{
				return;
			}

			//treenode positions
			int DestinationNodePosition = DestinationNode.Parent.Nodes.IndexOf( DestinationNode );

			//xml positions
			XmlNode DraggedXmlNode =
				((ForestTreeNode)DraggedNode.Parent.Nodes[ DraggedNode.Parent.Nodes.IndexOf( DraggedNode ) ].Tag).NodePointer;
			
			try
			{
				//XPath style search query to find the tree node
				string query  = "//tree[@guid='" + 
					((ForestTreeNode)DestinationNode.Parent.Nodes[ DestinationNode.Parent.Nodes.IndexOf( DestinationNode ) ].Tag).NodeGuid + "']";
				// Only a tree element matches this query. A branch or leaf destination gives null,
				// the next line throws, and the catch shows the error with nothing moved.
				XmlNode searchNode = document.SelectSingleNode( query );

				//insert the dragged node before the destination node
				searchNode.ParentNode.InsertBefore( DraggedXmlNode, searchNode );		
				
				//insert the dragged node before the destination node
				TreeNode movedNode = (TreeNode) DraggedNode.Clone();
				// Same index-then-remove scheme as MoveForestNode, applied inside the
				// destination's parent.
				DestinationNode.Parent.Nodes.Insert( DestinationNodePosition, movedNode );
				//remove the old dragged node
				DraggedNode.Parent.Nodes.Remove( DraggedNode );

				movedNode.ExpandAll();
			}
			catch( Exception e )
			{
				MessageBox.Show( e.ToString() );
			}
		}

		/// <summary>
		/// Moves a dragged branch before a destination branch, possibly under another tree.
		/// </summary>
		public void MoveBranchNode( TreeNode DestinationNode, TreeNode DraggedNode, TreeView Tv )
		{
			//validation
			if( ((ForestTreeNode)DestinationNode.Tag).NodeType == ForestType.Forest || 
				((ForestTreeNode)DestinationNode.Tag).NodeType == ForestType.Tree )
			{
				return;
			}

			//treenode positions
			int DestinationNodePosition = DestinationNode.Parent.Nodes.IndexOf( DestinationNode );

			//xml positions
			XmlNode DraggedXmlNode =
				((ForestTreeNode)DraggedNode.Parent.Nodes[ DraggedNode.Parent.Nodes.IndexOf( DraggedNode ) ].Tag).NodePointer;
			
			try
			{
				//XPath style search query to find the branch node
				string query  = "//branch[@guid='" + 
					((ForestTreeNode)DestinationNode.Parent.Nodes[ DestinationNode.Parent.Nodes.IndexOf( DestinationNode ) ].Tag).NodeGuid + "']";
				// A leaf destination passes the check above, but it gives null here, and the move
				// fails with a message.
				XmlNode searchNode = document.SelectSingleNode( query );

				//insert the dragged node before the destination node
				searchNode.ParentNode.InsertBefore( DraggedXmlNode, searchNode );		
				
				//insert the dragged node before the destination node
				TreeNode movedNode = (TreeNode) DraggedNode.Clone();
				DestinationNode.Parent.Nodes.Insert( DestinationNodePosition, movedNode );
				//remove the old dragged node
				DraggedNode.Parent.Nodes.Remove( DraggedNode );

				movedNode.ExpandAll();
			}
			catch( Exception e )
			{
				MessageBox.Show( e.ToString() );
			}
		}

		/// <summary>
		/// Moves a dragged leaf before a destination leaf, which may be under a different branch.
		/// </summary>
		public void MoveLeafNode( TreeNode DestinationNode, TreeNode DraggedNode, TreeView Tv )
		{
			//validation
			if( ((ForestTreeNode)DestinationNode.Tag).NodeType == ForestType.Forest || 
				((ForestTreeNode)DestinationNode.Tag).NodeType == ForestType.Tree ||
				((ForestTreeNode)DestinationNode.Tag).NodeType == ForestType.Branch )
			{
				return;
			}

			//treenode positions
			int DestinationNodePosition = DestinationNode.Parent.Nodes.IndexOf( DestinationNode );

			//xml positions
			XmlNode DraggedXmlNode =
				((ForestTreeNode)DraggedNode.Parent.Nodes[ DraggedNode.Parent.Nodes.IndexOf( DraggedNode ) ].Tag).NodePointer;
			
			try
			{
				//XPath style search query to find the leaf node
				string query  = "//leaf[@guid='" + 
					((ForestTreeNode)DestinationNode.Parent.Nodes[ DestinationNode.Parent.Nodes.IndexOf( DestinationNode ) ].Tag).NodeGuid + "']";
				XmlNode searchNode = document.SelectSingleNode( query );

				//insert the dragged node before the destination node
				searchNode.ParentNode.InsertBefore( DraggedXmlNode, searchNode );		
				
				//insert the dragged node before the destination node
				TreeNode movedNode = (TreeNode) DraggedNode.Clone();
				DestinationNode.Parent.Nodes.Insert( DestinationNodePosition, movedNode );
				//remove the old dragged node
				DraggedNode.Parent.Nodes.Remove( DraggedNode );

				movedNode.ExpandAll();
			}
			catch( Exception e )
			{
				MessageBox.Show( e.ToString() );
			}
		}

		/// <summary>
		/// Acts on Tv.SelectedNode. A forest is removed straight from the root. Other levels are
		/// found by walking the XML to their depth and comparing each node by reference with the
		/// tag's NodePointer.
		/// </summary>
		public void DeleteNode( TreeNode SelectedNode, TreeView Tv )
		{
			switch( ((ForestTreeNode)Tv.SelectedNode.Tag).NodeType )
			{
				case ForestType.Forest:
					//forest
					//depth 1
					this.document.DocumentElement.RemoveChild( ((ForestTreeNode)Tv.SelectedNode.Tag).NodePointer );
					Tv.SelectedNode.Remove();
					break;
				case ForestType.Tree:
					//tree
					//depth 2
					foreach( XmlNode xn in this.document.DocumentElement.ChildNodes )
					{
						// Each case returns at its match: the removal moves Tv.SelectedNode,
						// which the loops would otherwise go on comparing.
						foreach( XmlNode xn2 in xn.ChildNodes )
						{
							// The comparison is by reference, so only the exact XmlNode held by
							// the tag matches, not an equal copy.
							if( ((ForestTreeNode)Tv.SelectedNode.Tag).NodePointer == xn2 )
							{
								xn2.ParentNode.RemoveChild( xn2 );
								Tv.SelectedNode.Remove();
								return;
							}
						}
					}
					break;
				case ForestType.Branch:
					//branch
					//depth 3
					foreach( XmlNode xn in this.document.DocumentElement.ChildNodes )
					{
						foreach( XmlNode xn2 in xn.ChildNodes )
						{
							foreach( XmlNode xn3 in xn2.ChildNodes )
							{
								if( ((ForestTreeNode)Tv.SelectedNode.Tag).NodePointer == xn3 )
								{
									xn3.ParentNode.RemoveChild( xn3 );
									Tv.SelectedNode.Remove();
									return;
								}
							}
						}
					}
					break;
				case ForestType.Leaf:
					//leaf
					//depth 4
					foreach( XmlNode xn in this.document.DocumentElement.ChildNodes )
					{
						foreach( XmlNode xn2 in xn.ChildNodes )
						{
							foreach( XmlNode xn3 in xn2.ChildNodes )
							{
								foreach( XmlNode xn4 in xn3.ChildNodes )
								{	
									if( ((ForestTreeNode)Tv.SelectedNode.Tag).NodePointer == xn4 )
									{
										xn4.ParentNode.RemoveChild( xn4 );
										Tv.SelectedNode.Remove();
										return;
									}
								}
							}
						}
					}
					break;
			}
		}

		/// <summary>
		/// Walks the view up to four levels in pre-order and collects each TreeNode whose data text
		/// contains the keyword, ignoring case. Names are not searched.
		/// </summary>
		public ArrayList Search( string keyword, TreeNode SelectedNode, TreeView Tv)
		{
			ArrayList retVal = new ArrayList();

			foreach( TreeNode a in Tv.Nodes )
			{
				if( searchXmlNode( keyword, a ) )
				{
					retVal.Add( a );
				}
				foreach( TreeNode b in a.Nodes )
				{
					if( searchXmlNode( keyword, b ) )
					{
						retVal.Add( b );
					}
					foreach( TreeNode c in b.Nodes )
					{
						if( searchXmlNode( keyword, c ) )
						{
							retVal.Add( c );
						}
						foreach( TreeNode d in c.Nodes )
						{
							if( searchXmlNode( keyword, d ) )
							{
								retVal.Add( d );
							}
						}
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// An empty keyword matches any node whose data holds a CDATA section, because IndexOf("")
		/// returns 0.
		/// </summary>
		private bool searchXmlNode(string keyword, TreeNode treeNodeToSearch)
		{
			bool retVal = false;

			XmlNode toSearch = ((ForestTreeNode)treeNodeToSearch.Tag).NodePointer;

			foreach( XmlNode xn in toSearch.ChildNodes )
			{
				if( xn.Name == "data" )
				{
					foreach( XmlCDataSection xcd in xn.ChildNodes )
					{
						// Both sides are lowered with ToLower so the match ignores case. The loop
						// keeps going after a hit, but the result stays true.
						if( xcd.InnerText.ToLower().IndexOf( keyword.ToLower() ) != -1 )
						{
							retVal = true;
						}
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Clears and rebuilds the whole view from the document, skipping the data child at each
		/// level. Each forest is added only after all of its descendants are built, so on an error
		/// the forests already added stay in the view.
		/// </summary>
		public void PopulateTreeView( TreeView tv )
		{
			try
			{
				tv.Nodes.Clear();

				foreach( XmlNode xn in this.document.DocumentElement.ChildNodes )
				{
					//forest depth 1
					TreeNode t = new TreeNode( cleanTreeViewNodeName( xn.Attributes[ "name" ].Value ) );
					t.ImageIndex = 0;
					t.SelectedImageIndex = 1;

					if( xn.HasChildNodes )
					{
						foreach( XmlNode xn2 in xn.ChildNodes )
						{
							//tree depth 2
							if( xn2.Name != "data" )
							{
								TreeNode t2 = new TreeNode( cleanTreeViewNodeName(xn2.Attributes[ "name" ].Value) );
								t2.ImageIndex = 2;
								t2.SelectedImageIndex = 3;

								if( xn2.HasChildNodes )
								{
									foreach( XmlNode xn3 in xn2.ChildNodes )
									{
										//branch depth 3
										if( xn3.Name != "data" )
										{
											TreeNode t3 = new TreeNode( cleanTreeViewNodeName(xn3.Attributes[ "name" ].Value) );
											t3.ImageIndex = 4;
											t3.SelectedImageIndex = 5;
											
											if( xn3.HasChildNodes )
											{
												foreach( XmlNode xn4 in xn3.ChildNodes )
												{
													//leaf depth 4
													if( xn4.Name != "data" )
													{
														TreeNode t4 = new TreeNode( cleanTreeViewNodeName(xn4.Attributes[ "name" ].Value) );
														t4.ImageIndex = 6;
														t4.SelectedImageIndex = 7;

														// The tag can be set before or after the children
														// are added, because setTreeViewTag reads only the
														// XML attributes.
														setTreeViewTag( t4, xn4, ForestType.Leaf );

														t3.Nodes.Add( t4 );
													}
												}
											}
											setTreeViewTag( t3, xn3, ForestType.Branch );

											t2.Nodes.Add( t3 );
										}			
									}
								}
								setTreeViewTag( t2, xn2, ForestType.Tree );

								t.Nodes.Add( t2 );
							}							
						}
					}
					setTreeViewTag( t, xn, ForestType.Forest );

					tv.Nodes.Add( t );					
				}
			}
			catch( XmlException xe )
			{
				// The inner exception's message is added only when one is present, which avoids a
				// null dereference.
				MessageBox.Show( "PopulateTreeViewXmlException: " + xe.Message + ":" + ( xe.InnerException != null ? xe.InnerException.Message : "" ) );
			}
			catch( Exception e )
			{
				MessageBox.Show( "PopulateTreeViewException: " + e.Message + ":" + ( e.InnerException != null ? e.InnerException.Message : "" ) );
			}
		}
	}
}
