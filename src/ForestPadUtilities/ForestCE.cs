using System;
using System.Web;
using System.Xml;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;

namespace ForestPadUtilities
{
	/// <summary>
	/// Model of one outliner document: a root element whose children are forest, tree, branch and
	/// leaf elements nested in that order, mirrored one-for-one in a TreeView whose node tags point
	/// back at the XML.
	/// </summary>
	public class ForestCE
	{
		// global class variables
		private string filename = "";
		private XmlDocument document = null;
	
		public string Filename
		{
			get { return filename; }
			set { filename = value; }
		}

		public XmlDocument Document
		{
			get { return document; }
		}
        
		/// <summary>
		/// Constructor - initialize global class variables.
		/// </summary>
		public ForestCE()
		{
			// default constructor
			filename = "";
			document = new XmlDocument();

			// The empty document comes from an embedded resource, so the resource name must match
			// the assembly's default namespace plus the file name or Load gets a null stream.
			using (Stream template = System.Reflection.Assembly
				.GetExecutingAssembly().GetManifestResourceStream
				(@"ForestPadUtilities.Default.forestPad"))
			{
				document.Load(template);
			}

			// SetAttributeNode replaces any guid, created or updated attribute the template
			// already carries, so each new document gets its own values.
			XmlAttribute guidAttribute = document.CreateAttribute("guid");
			guidAttribute.Value = PocketGuid.NewGuid().ToString();
			document.DocumentElement.SetAttributeNode(guidAttribute);

			XmlAttribute cdateAttribute = document.CreateAttribute("created");
			cdateAttribute.Value = DateTime.Now.ToUniversalTime().ToString(); 
			document.DocumentElement.SetAttributeNode(cdateAttribute);

			XmlAttribute udateAttribute = document.CreateAttribute("updated");
			udateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();  
			document.DocumentElement.SetAttributeNode(udateAttribute);
		}

		/// <summary>
		/// Constructor - initialize global class variables.
		/// </summary>
		public ForestCE(string Filename)
		{
			filename = Filename;
			document = new XmlDocument();
		}

		/// <summary>
		/// This method will load a ForestDoc document from a file since 
		/// the ForestDoc constructor does not take a filepath
		/// </summary>
		public bool LoadForestFromFile()
		{
			bool isLoaded = false;

			// A missing file returns false without a message; only a file that exists but fails to
			// parse shows one.
			if (File.Exists(filename))
			{
				try
				{
					document.Load(filename);
					isLoaded = true;
				}
				catch
				{
					MessageBox.Show("File could not be loaded.");
				}
			}

			return isLoaded;
		}

		/// <summary>
		/// This method adds a node to ForestPad based on then current node type and TreeView selection
		/// </summary>
		/// <param name="NodeType">Type of node to add</param>
		/// <param name="CurrentTreeView">Tree view object to add nodes to</param>
		/// <returns></returns>
		public bool AddNode(ForestType NodeType, TreeView CurrentTreeView)
		{
			bool hasNodeBeenAdded = false;

			XmlNode xmlLocation = null;

			// do not need to know type of node we add the node to
			// since we want to add the node the same level as the selected node
			switch (NodeType)
			{
				case ForestType.Forest:
					try
					{
						XmlNode forestNode = document.CreateElement("forest");

						XmlAttribute nameAttribute = document.CreateAttribute("name");
						nameAttribute.Value = "";
						forestNode.Attributes.Append(nameAttribute);

						XmlAttribute guidAttribute = document.CreateAttribute("guid");
						guidAttribute.Value = PocketGuid.NewGuid().ToString(); 
						forestNode.Attributes.Append(guidAttribute);

						XmlAttribute cdateAttribute = document.CreateAttribute("created");
						cdateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						XmlAttribute udateAttribute = document.CreateAttribute("updated");
						udateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();

						forestNode.Attributes.Append(cdateAttribute);
						forestNode.Attributes.Append(udateAttribute);

						XmlNode forestData = document.CreateElement("data");
						XmlCDataSection forestDataCData = document.CreateCDataSection("");
						forestData.AppendChild(forestDataCData);
						// The data element is prepended so it is always the first child, ahead of
						// any child nodes appended later.
						forestNode.PrependChild(forestData);

						// add new node to XML document
						document.DocumentElement.AppendChild(forestNode);

						// add new node to TreeView
						TreeNode tn = new TreeNode(nameAttribute.Value);
						// Image indexes come in pairs per level: 0/1 forest, 2/3 tree, 4/5 branch,
						// 6/7 leaf, normal then selected. PopulateTreeView uses the same pairs, so
						// both places must change together.
						tn.ImageIndex = 0;
						tn.SelectedImageIndex = 1;
						setTreeViewTag(tn, forestNode, ForestType.Forest);
						CurrentTreeView.Nodes.Add(tn);
						CurrentTreeView.SelectedNode = tn;

						hasNodeBeenAdded = true;

					}
					catch
					{
					}
					break;
				case ForestType.Tree:
					try
					{
						xmlLocation = ((ForestTreeNode)
							CurrentTreeView.SelectedNode.Tag).NodePointer;
						XmlNode treeNode = document.CreateElement("tree");

						XmlAttribute nameAttribute = document.CreateAttribute("name");
						nameAttribute.Value = "";
						treeNode.Attributes.Append(nameAttribute);

						XmlAttribute guidAttribute = document.CreateAttribute("guid");
						guidAttribute.Value = PocketGuid.NewGuid().ToString(); 
						treeNode.Attributes.Append(guidAttribute);

						XmlAttribute cdateAttribute = document.CreateAttribute("created");
						cdateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						XmlAttribute udateAttribute = document.CreateAttribute("updated");
						udateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();

						treeNode.Attributes.Append(cdateAttribute);
						treeNode.Attributes.Append(udateAttribute);

						XmlNode forestData = document.CreateElement("data");
						XmlCDataSection forestDataCData = document.CreateCDataSection("");
						forestData.AppendChild(forestDataCData);
						treeNode.PrependChild(forestData);

						TreeNode tn = new TreeNode(nameAttribute.Value);
						tn.ImageIndex = 2;
						tn.SelectedImageIndex = 3;
						setTreeViewTag(tn, treeNode, ForestType.Tree);

						// The XML parent and the TreeView parent are found by the same number of
						// steps up, which keeps the two hierarchies aligned.
						switch (((ForestTreeNode)
							CurrentTreeView.SelectedNode.Tag).NodeType)
						{
							case ForestType.Forest:
								xmlLocation.AppendChild(treeNode);
								CurrentTreeView.SelectedNode.Nodes.Add(tn);
								break;
							case ForestType.Tree:
								// A tree beside a selected tree goes into the same forest, so the
								// new node lands after the selection's siblings.
								xmlLocation.ParentNode.AppendChild(treeNode);
								CurrentTreeView.SelectedNode.Parent.Nodes.Add(tn);
								break;
							case ForestType.Branch:
								xmlLocation.ParentNode.ParentNode.
									AppendChild(treeNode);
								CurrentTreeView.SelectedNode.Parent.Parent.Nodes.Add(tn);
								break;
							case ForestType.Leaf:
								xmlLocation.ParentNode.ParentNode.
									ParentNode.AppendChild(treeNode);
								CurrentTreeView.SelectedNode.Parent.Parent.Parent.Nodes.Add(tn);
								break;
						}
						
						// add new node to TreeView
						CurrentTreeView.SelectedNode = tn;

						hasNodeBeenAdded = true;
					}
					catch
					{
					}
					break;
				case ForestType.Branch:
					try
					{
						xmlLocation = ((ForestTreeNode)
							CurrentTreeView.SelectedNode.Tag).NodePointer;

						XmlNode branchNode = document.CreateElement("branch");

						XmlAttribute nameAttribute = document.CreateAttribute("name");
						nameAttribute.Value = "";
						branchNode.Attributes.Append(nameAttribute);

						XmlAttribute guidAttribute = document.CreateAttribute("guid");
						guidAttribute.Value = PocketGuid.NewGuid().ToString(); 

						branchNode.Attributes.Append(guidAttribute);

						XmlAttribute cdateAttribute = document.CreateAttribute("created");
						cdateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						XmlAttribute udateAttribute = document.CreateAttribute("updated");
						udateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();

						branchNode.Attributes.Append(cdateAttribute);
						branchNode.Attributes.Append(udateAttribute);

						XmlNode forestData = document.CreateElement("data");
						XmlCDataSection forestDataCData = document.CreateCDataSection("");
						forestData.AppendChild(forestDataCData);
						branchNode.PrependChild(forestData);

						TreeNode tn = new TreeNode(nameAttribute.Value);
						tn.ImageIndex = 4;
						tn.SelectedImageIndex = 5;
						setTreeViewTag(tn, branchNode, ForestType.Branch);

						switch (((ForestTreeNode)
							CurrentTreeView.SelectedNode.Tag).NodeType)
						{
							case ForestType.Tree:
								xmlLocation.AppendChild(branchNode);
								CurrentTreeView.SelectedNode.Nodes.Add(tn);
								break;
							case ForestType.Branch:
								xmlLocation.ParentNode.AppendChild(branchNode);
								CurrentTreeView.SelectedNode.Parent.Nodes.Add(tn);
								break;
							case ForestType.Leaf:
								xmlLocation.ParentNode.ParentNode.
									AppendChild(branchNode);
								CurrentTreeView.SelectedNode.Parent.Parent.Nodes.Add(tn);
								break;
							// In this case nothing is added and false is returned.
							case ForestType.Forest:
								// should never hit this condition since the method
								// assumes a user can only select leaf, branch, tree nodes
								// to add new nodes to
								return hasNodeBeenAdded;
						}
						
						// add new node to TreeView
						CurrentTreeView.SelectedNode = tn;

						hasNodeBeenAdded = true;
					}
					catch
					{
					}
					break;
				case ForestType.Leaf:
					try
					{
						xmlLocation = ((ForestTreeNode)
							CurrentTreeView.SelectedNode.Tag).NodePointer;

						XmlNode leafNode = document.CreateElement("leaf");

						XmlAttribute nameAttribute = document.CreateAttribute("name");
						nameAttribute.Value = "";
						leafNode.Attributes.Append(nameAttribute);

						XmlAttribute guidAttribute = document.CreateAttribute("guid");
						guidAttribute.Value = PocketGuid.NewGuid().ToString(); 
						leafNode.Attributes.Append(guidAttribute);

						XmlAttribute cdateAttribute = document.CreateAttribute("created");
						cdateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();
						XmlAttribute udateAttribute = document.CreateAttribute("updated");
						udateAttribute.Value = DateTime.Now.ToUniversalTime().ToString();

						leafNode.Attributes.Append(cdateAttribute);
						leafNode.Attributes.Append(udateAttribute);

						XmlNode forestData = document.CreateElement("data");
						XmlCDataSection forestDataCData = document.CreateCDataSection("");
						forestData.AppendChild(forestDataCData);
						leafNode.PrependChild(forestData);

						TreeNode tn = new TreeNode(nameAttribute.Value);
						tn.ImageIndex = 6;
						tn.SelectedImageIndex = 7;
						setTreeViewTag(tn, leafNode, ForestType.Leaf);

						switch (((ForestTreeNode)
							CurrentTreeView.SelectedNode.Tag).NodeType)
						{
							case ForestType.Branch:
								xmlLocation.AppendChild(leafNode);
								CurrentTreeView.SelectedNode.Nodes.Add(tn);
								break;
							case ForestType.Leaf:
								xmlLocation.ParentNode.AppendChild(leafNode);
								CurrentTreeView.SelectedNode.Parent.Nodes.Add(tn);
								break;
							// A leaf needs a branch; with a forest or tree selected nothing is
							// added to either hierarchy, and false is returned.
							case ForestType.Forest:
								// should never hit this condition since the method
								// assumes a user can only select leaf, branch, tree nodes
								// to add new nodes to
								return hasNodeBeenAdded;
							case ForestType.Tree:
								// should never hit this condition since the method
								// assumes a user can only select leaf, branch, tree nodes
								// to add new nodes to
								return hasNodeBeenAdded;
						}
						
						// add new node to TreeView
						CurrentTreeView.SelectedNode = tn;

						hasNodeBeenAdded = true;
					}
					catch
					{
					}
					break;
			}

			return hasNodeBeenAdded;
		}

		/// <summary>
		/// This method saves a ForestPad document to a file.
		/// </summary>
		public void SaveToFile(string Filename)
		{
			// The path is recorded only after Save succeeds, so a failed save leaves Filename
			// unchanged.
			document.Save(Filename);
			filename = Filename;
		}

        /// <summary>
        /// This method populates the ForestTreeNode class
        /// properties, which is set as the Tag object of each
        /// node in the Treeview.
        /// </summary>
        /// <param name="tn">Treenode object to set properties for</param>
        /// <param name="xn">Corresponding XmlNode object</param>
        /// <param name="type">Current ForestType of incoming XmlNode</param>
        private void setTreeViewTag(TreeNode tn, XmlNode xn, ForestType type)
        {
            // The tag copies attribute values at this moment; later edits must update both the XML
            // attribute and the tag, as UpdateNodeName and UpdateNodeDate do.
            ForestTreeNode ftn = new ForestTreeNode();

            ftn.NodeType = type;
            // Every node passed here must carry name, guid, created and updated attributes, or the
            // indexer returns null and Value throws.
            ftn.NodeName = xn.Attributes["name"].Value;
            ftn.NodeGuid = xn.Attributes["guid"].Value;
            ftn.NodeCreated = xn.Attributes["created"].Value;
            ftn.NodeUpdated = xn.Attributes["updated"].Value;
            ftn.NodePointer = xn; // allow for quick access to the xnode

            tn.Tag = ftn;
        }

		/// <summary>
		/// Replaces tabs in a node name so it displays on one line in the Treeview.
		/// </summary>
		/// <param name="NodeName">Node name to clean</param>
		private string cleanTreeViewNodeName(string NodeName)
		{
			// The stored name keeps its tabs; only the displayed text changes.
			return NodeName.Replace("\t", " ");
		}

		/// <summary>
		/// This method updates the specific node that is passed in.
		/// </summary>
		/// <param name="SelectedNode"></param>
        /// <param name="Tb"></param>
        /// <param name="Tv"></param>
		public void UpdateNode(XmlNode SelectedNode, TextBox Tb, TreeView Tv)
		{
			UpdateNodeName(SelectedNode, Tb, Tv);
			UpdateNodeDate(SelectedNode, Tv);
			UpdateForestPadUpdatedDate();
		}

		/// <summary>
		/// The name is the text-box text up to the first carriage return, e.g. "Title\r\nBody"
		/// gives "Title"; with no carriage return the whole text becomes the name. An empty text
		/// box gives an empty name.
		/// </summary>
		public void UpdateNodeName(XmlNode SelectedNode, TextBox Tb, TreeView Tv)
		{
			// since the name is now stored in the node's name attribute
			// use the carriage return position to extract the node name
			string nodeText = "";
			int carriageReturnPosition = 
				Tb.Text.IndexOf(Convert.ToChar(13));

			if (carriageReturnPosition != -1)
			{
				// node name only takes up one line
				nodeText = Tb.Text.Substring(0, carriageReturnPosition);

				// update the selected node's attributes - name
				SelectedNode.Attributes["name"].Value = nodeText;

				// update treeview node text
				Tv.SelectedNode.Text = cleanTreeViewNodeName(nodeText);

				// update treeview node tag name attribute
				((ForestTreeNode)Tv.SelectedNode.Tag).NodeName = nodeText;
			}
			else
			{
				nodeText = Tb.Text;
				
				// update the selected node's attributes - name
				SelectedNode.Attributes["name"].Value = nodeText;

				// update treeview node text
				Tv.SelectedNode.Text = cleanTreeViewNodeName(nodeText);

				// update treeview node tag name attribute
				((ForestTreeNode)Tv.SelectedNode.Tag).NodeName = nodeText;
			}
		}

		public void UpdateNodeDate(XmlNode SelectedNode, TreeView Tv)
		{
			// One timestamp is taken so the node, its tag and the document root all get the same
			// updated value.
			DateTime saveTime = DateTime.Now;

			SelectedNode.Attributes["updated"].Value =
				saveTime.ToUniversalTime().ToString();

			((ForestTreeNode)Tv.SelectedNode.Tag).NodeUpdated =
				saveTime.ToUniversalTime().ToString();

			document.DocumentElement.Attributes["updated"].Value =
				saveTime.ToUniversalTime().ToString();
		}

		public void UpdateForestPadUpdatedDate()
		{
			// update the ForestPad document updated date too
			document.DocumentElement.Attributes["updated"].Value =
				DateTime.Now.ToUniversalTime().ToString();
		}

		/// <summary>
		/// Counts every child of the root, not only forest elements, so comments or whitespace
		/// nodes kept by the loader would be counted too.
		/// </summary>
		public int GetForestCount()
		{
			int returnCount = 0;
			
			foreach (XmlNode xn in document.DocumentElement.ChildNodes)
			{
				returnCount++;
			}

			return returnCount;
		}

		public void DeleteNode(TreeNode SelectedNode, TreeView Tv)
		{
			// The node type decides how deep to look for the pointer; the SelectedNode parameter
			// is not read, only Tv.SelectedNode.
			switch (((ForestTreeNode)Tv.SelectedNode.Tag).NodeType)
			{
				case ForestType.Forest:
					document.DocumentElement.RemoveChild
						(((ForestTreeNode)Tv.SelectedNode.Tag).NodePointer);
					Tv.SelectedNode.Remove();
					break;
				case ForestType.Tree:
					// The TreeView node is removed at the same time so both hierarchies stay in
					// step. Each case returns at its match: the removal moves Tv.SelectedNode,
					// which the loops would otherwise go on comparing.
					foreach (XmlNode xn in document.DocumentElement.ChildNodes)
					{
						foreach (XmlNode xn2 in xn.ChildNodes)
						{
							if (((ForestTreeNode)Tv.SelectedNode.Tag).NodePointer
								== xn2)
							{
								xn2.ParentNode.RemoveChild(xn2);
								Tv.SelectedNode.Remove();
								return;
							}
						}
					}
					break;
				case ForestType.Branch:
					foreach (XmlNode xn in document.DocumentElement.ChildNodes)
					{
						foreach (XmlNode xn2 in xn.ChildNodes)
						{
							foreach (XmlNode xn3 in xn2.ChildNodes)
							{
								if (((ForestTreeNode)Tv.SelectedNode.Tag).NodePointer
									== xn3)
								{
									xn3.ParentNode.RemoveChild(xn3);
									Tv.SelectedNode.Remove();
									return;
								}
							}
						}
					}
					break;
				case ForestType.Leaf:
					foreach (XmlNode xn in document.DocumentElement.ChildNodes)
					{
						foreach (XmlNode xn2 in xn.ChildNodes)
						{
							foreach (XmlNode xn3 in xn2.ChildNodes)
							{
								foreach (XmlNode xn4 in xn3.ChildNodes)
								{
									if (((ForestTreeNode)Tv.SelectedNode.Tag).NodePointer
										== xn4)
									{
										xn4.ParentNode.RemoveChild(xn4);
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
		/// Walks at most four levels, matching the forest-tree-branch-leaf depth, and returns
		/// matching TreeNodes in depth-first order. Only body text is searched, not names; the
		/// SelectedNode parameter is not read.
		/// </summary>
		public ArrayList Search(string keyword,  TreeNode SelectedNode, 
			TreeView Tv)
		{
			ArrayList resultNodes = new ArrayList();

			foreach (TreeNode tn in Tv.Nodes)
			{
				if (searchXmlNode(keyword, tn) == true)
				{
					resultNodes.Add(tn);
				}
				
				foreach (TreeNode tn2 in tn.Nodes)
				{
					if (searchXmlNode(keyword, tn2) == true)
					{
						resultNodes.Add(tn2);
					}

					foreach (TreeNode tn3 in tn2.Nodes)
					{
						if (searchXmlNode(keyword, tn3) == true)
						{
							resultNodes.Add(tn3);
						}

						foreach (TreeNode tn4 in tn3.Nodes)
						{
							if (searchXmlNode(keyword, tn4) == true)
							{
								resultNodes.Add(tn4);
							}
						}
					}
				}
			}

			return resultNodes;
		}

		private bool searchXmlNode(string keyword, TreeNode treeNodeToSearch)
		{
			bool resultFound = false;

			// check name and body to search
			XmlNode xn = ((ForestTreeNode)treeNodeToSearch.Tag).NodePointer;

			// Relies on the data element holding only CDATA children; the typed foreach would
			// throw on any other child node kind.
			foreach (XmlNode xn2 in xn.ChildNodes)
			{
				// first find the data node
				if (xn2.Name == "data" )
				{
					// then find the cdata node
					foreach (XmlCDataSection cds in xn2.ChildNodes)
					{
						// Case-insensitive match by lowering both sides; an empty keyword matches
						// every node that has a CDATA section.
						if (cds.InnerText.ToLower().IndexOf(keyword.ToLower()) != -1)
						{
							resultFound = true;
						}
					}
				}
			}

			return resultFound;
		}

		/// <summary>
		/// This method populates the Treeview with ForestPad data
		/// </summary>
		/// <param name="tv">Treeview object to clear and load with ForestPad data</param>
		public void PopulateTreeView(TreeView tv)
		{
			// Rebuilds the whole view from the XML. On an exception the view keeps whatever nodes
			// were added before it.
			try
			{
				// clear nodes
				tv.Nodes.Clear();

				// loop through the Xml document - Forest
				foreach 
					(XmlNode xn in document.DocumentElement.ChildNodes)
				{
					TreeNode tn1 = new TreeNode(cleanTreeViewNodeName(xn.Attributes["name"].Value));
                    tn1.ImageIndex = 0;
                    tn1.SelectedImageIndex = 1;

					if (xn.HasChildNodes)
					{
						// loop through the Xml document - Tree
						foreach (XmlNode xn2 in xn.ChildNodes)
						{
							// only read nodes that are NOT data nodes
							if (xn2.Name != "data")
							{
								TreeNode tn2 = new TreeNode(cleanTreeViewNodeName(xn2.Attributes["name"].Value));
                                tn2.ImageIndex = 2;
                                tn2.SelectedImageIndex = 3;

								if (xn2.HasChildNodes)
								{
									// loop through the Xml document - Branch
									foreach (XmlNode xn3 in xn2.ChildNodes)
									{
										if (xn3.Name != "data")
										{
											TreeNode tn3 = new TreeNode(cleanTreeViewNodeName(xn3.Attributes["name"].Value));
                                            tn3.ImageIndex = 4;
                                            tn3.SelectedImageIndex = 5;

											if (xn3.HasChildNodes)
											{
												// loop through the Xml document - Leaf
												foreach (XmlNode xn4 in xn3.ChildNodes)
												{
													if (xn4.Name != "data")
													{
														TreeNode tn4 = new TreeNode(cleanTreeViewNodeName(
															xn4.Attributes["name"].Value));
                                                        tn4.ImageIndex = 6;
                                                        tn4.SelectedImageIndex = 7;

                                                        // Tags are set after the children are built; each
                                                        // tag points at its own XML element so later edits
                                                        // and deletes reach the document directly.
                                                        setTreeViewTag(tn4, xn4, ForestType.Leaf);

														// add to tree
														tn3.Nodes.Add(tn4);
													}
												}
											}

                                            setTreeViewTag(tn3, xn3, ForestType.Branch);

											// add to tree
											tn2.Nodes.Add(tn3);
										}
									}
								}

                                setTreeViewTag(tn2, xn2, ForestType.Tree);

								// add to tree
								tn1.Nodes.Add(tn2);
							}
						}
					}

                    setTreeViewTag(tn1, xn, ForestType.Forest);

					// add to tree
					tv.Nodes.Add(tn1);
				}
			}
			catch (XmlException xmlexp)
			{
				MessageBox.Show("PopulateTreeViewXmlException: " 
					+ xmlexp.Message + ":" 
					+ (xmlexp.InnerException != null ? xmlexp.InnerException.Message : ""));
			}
			catch (Exception exp)
			{
				MessageBox.Show("PopulateTreeViewException: " 
					+ exp.Message + ":" 
					+ (exp.InnerException != null ? exp.InnerException.Message : ""));
			}
		}
	}
}
