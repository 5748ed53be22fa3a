/*
 * Holds one recent-file entry: a file name, the text shown for it and an integer menu handle, each
 * exposed through a plain get/set property.
 */
namespace ForestPadUtilities
{
	public class MostRecentObject
	{
		private string filename;
		private string displayName;
		private int menuHandle;
		public string Filename
		{
			get
			{
				return this.filename;
			}
			set
			{
				this.filename = value;
			}
		}
		public string DisplayName
		{
			get
			{
				return this.displayName;
			}
			set
			{
				this.displayName = value;
			}
		}
		public int MenuHandle
		{
			get
			{
				return this.menuHandle;
			}
			set
			{
				this.menuHandle = value;
			}
		}

		public MostRecentObject()
		{
		}
	}
}
