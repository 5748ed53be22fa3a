using System;
using System.Collections;

namespace ForestPadUtilities
{
	/// <summary>
	/// Description:	This class contains the classes to save
	///				the MostRecentList of opened ForestPad Files
	///				to be displayed in the File menu.
	/// </summary>
	public class MostRecentList
	{
		//count of max objects allowed in the queue
		private const int MAX_COUNT = 5;

		//queue of MostRecentObject
		private Queue mostRecentList = new Queue();

		/// <summary>
		/// Description:	Class Constructor.
		/// Parameters:		None.
		/// Return Type:	None.
		/// </summary>
		public MostRecentList()
		{
		}

		/// <summary>
		/// Description:	Add a new filename to the list.
		/// Parameters:		filename to add.
		/// Return Type:	None.
		/// </summary>
		public void Add( string Filename )
		{
			//check to see if file is already in list
			if( !foundInList( Filename ) )
			{
				//check to see if at max count
				if( this.mostRecentList.Count >= MAX_COUNT )
				{
					//remove one from queue
					this.mostRecentList.Dequeue();

				}

				//add it to the list
				MostRecentObject mro = new MostRecentObject();
				mro.Filename = Filename;
				mro.DisplayName = GetDisplayName( Filename );
				this.mostRecentList.Enqueue( mro );
			}
		}

		/// <summary>
		/// Description:	Removes the given MostRecentObject from the
		///				list.
		/// Parameters:		MostRecentObject to remove
		/// Return Type:	None.
		/// </summary>
		public void Remove( MostRecentObject MroToRemove )
		{
			//create temp arraylist to hold MostRecentObjects that
			//we are saving from the queue
			ArrayList tempList = new ArrayList();

			//keep every object except the one to remove
			foreach( MostRecentObject mro in this.mostRecentList )
			{
				//skip the given object
				if( !mro.Equals( MroToRemove ) )
				{
					// Equals here is reference equality unless MostRecentObject overrides it, so
					// the caller must pass an object taken from this list.
					tempList.Add( mro );
				}
			}

			//clear the entire mostRecentList Queue
			this.mostRecentList.Clear();
			
			//write out the rest of the MostRecentObjects
			foreach( MostRecentObject mro in tempList )
			{
				//add it to the list
				this.mostRecentList.Enqueue( mro );
			}
		}

		/// <summary>
		/// Description:	Strips out the last section of the directory path,
		///				which is the filename.
		/// Parameters:		filename.
		/// Return Type:	string.
		/// </summary>
		public string GetDisplayName( string Filename )
		{
			string result = Filename;
			int lastIndex = result.LastIndexOf( "\\" );
			// With no backslash, lastIndex is -1 and the whole string is returned. For
			// "C:\n\a.forestPad", lastIndex is 4 and the result is "a.forestPad".
			result = result.Substring( lastIndex+1, result.Length - lastIndex - 1 );

			return result;
		}

		/// <summary>
		/// Description:	Sets the list with a set of filenames.
		/// Parameters:		ArrayList of filenames.
		/// Return Type:	None.
		/// </summary>
		public void SetList( ArrayList FileList )
		{
			// Appends the paths without removing old ones and without checking MAX_COUNT, so the
			// list can go over the limit here.
			foreach( string a in FileList )
			{
				if( !foundInList( a ) )
				{
					//add it to the list
					MostRecentObject mro = new MostRecentObject();
					mro.Filename = a;
					mro.DisplayName = GetDisplayName( a );
					this.mostRecentList.Enqueue( mro );
				}
			}
		}

		/// <summary>
		/// Description:	Gets the File List.
		/// Parameters:		None.
		/// Return Type:	ArrayList of filenames.
		/// </summary>
		public ArrayList GetList()
		{
			ArrayList returnList = new ArrayList();
			IEnumerator queueEnum = this.mostRecentList.GetEnumerator();

			//populate arraylist with items from queue
			while( queueEnum.MoveNext() )
			{
				returnList.Add( queueEnum.Current );
			}

			//need to reverse the list
			returnList.Reverse();

			//return arraylist
			return returnList;
		}

		/// <summary>
		/// Description:	Searches the mostRecentList queue for a filename
		/// Parameters:		filename
		/// Return Type:	boolean
		/// </summary>
		private bool foundInList( string Filename )
		{
			bool result = false;

			IEnumerator queueEnum = this.mostRecentList.GetEnumerator();
			
			//loop through queue looking for a match
			while( queueEnum.MoveNext() )
			{
				if( ((MostRecentObject) queueEnum.Current).Filename == Filename )
				{
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Description:	Searches the mostRecentList queue for a MostRecentList by
		///				a menu handle.
		///				
		/// Parameters:		MenuHandle
		/// Return Type:	MostRecentObject
		/// </summary>
		public MostRecentObject GetMostRecentObjectByMenuHandle( int MenuHandle )
		{
			IEnumerator queueEnum = this.mostRecentList.GetEnumerator();
			while( queueEnum.MoveNext() )
			{
				if( ((MostRecentObject) queueEnum.Current).MenuHandle.Equals( MenuHandle ) )
				{
					return (MostRecentObject) queueEnum.Current;
				}
			}
			return null;
		}

		/// <summary>
		/// Description:	Searches the mostRecentList queue for a filename by
		///				a menu handle.
		///
		/// Parameters:		MenuHandle
		/// Return Type:	string, the filename
		/// </summary>
		public string GetFilenameByMenuHandle( int MenuHandle )
		{
			// Returns an empty string when no entry has this handle. When several entries share a
			// handle, the last one wins.
			string filename = "";

			IEnumerator queueEnum = this.mostRecentList.GetEnumerator();

			while( queueEnum.MoveNext() )
			{
				if( ((MostRecentObject) queueEnum.Current).MenuHandle.Equals( MenuHandle ) )
				{
					filename = ((MostRecentObject) queueEnum.Current).Filename;
				}
			}
			return filename;
		}
	}
}
