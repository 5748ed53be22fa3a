namespace ForestPadUtilities
{
	using System;
	using System.Xml;

	/// <summary>
	/// Unfortunately the tag property of the TreeNode class
	/// only allows Object classes to be set.  In order to be
	/// able to store more than just the xml node, need other
	/// attributes.  Therfore, create this class for the
	/// TreeView tag property.
	/// </summary>
	public class ForestTreeNode
	{
		public ForestType NodeType;
		public string NodeName;
		public XmlNode NodePointer;
		public string NodeGuid;
		public string NodeCreated;
		public string NodeUpdated;
	}
}
