namespace ForestPadUtilities
{
	using System;

	/// <summary>
	/// Source of new GUIDs for the Pocket PC edition.
	/// </summary>
	public class PocketGuid
	{
		public static Guid NewGuid()
		{
			return Guid.NewGuid();
		}
	}
}
