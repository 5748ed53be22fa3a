/// <summary>
/// Node kinds, numbered 0 to 3 from Forest through Tree and Branch to Leaf.
/// </summary>
public enum ForestType
{
	Forest	=	0,
	Tree	=	1,
	Branch	=	2,
	Leaf	=	3
}
