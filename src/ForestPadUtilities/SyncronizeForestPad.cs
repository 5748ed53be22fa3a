/*
 * Runs a one-shot synchronization between the *.forestPad files in a local directory and a
 * ForestPad web service, starting from the constructor. Credentials are checked first, and that
 * step also creates the service proxy every later call uses. Then the remote and local file lists
 * are read into DataSets with a FileList table, remote-only files are downloaded and local-only
 * files are uploaded. Files present on both sides with the same name and guid are reconciled by
 * their Updated stamp. Progress is shown by prepending lines to the text box, stepping the
 * progress bar and setting the status label, and any exception ends the run with a failure status.
 */
using System;
using System.IO;
using System.Data;
using System.Xml;
using System.Text;
using System.Windows.Forms;
using ForestPadUtilities.ForestPadService;

namespace ForestPadUtilities
{
	public class SyncronizeForestPad
	{
		private				string					webServiceUrl;
		private				string					username;
		private				string					password;
		private				string					localDataDirectory;
		private				ProgressBar				progressBar;
		private				TextBox					textBox;
		private				Label					statusText;
		/// <summary>
		/// Service proxy, null until checkCredentials assigns it; every list, download and upload
		/// call goes through it.
		/// </summary>
		private				ForestPadService.ForestPadService fps;

		/// <summary>
		/// Filled once by getListOfFiles and only read afterwards; these are snapshots, so files
		/// transferred later in the run are not added to them.
		/// </summary>
		protected	DataSet	remoteFiles;
		protected	DataSet	localFiles;

		public SyncronizeForestPad(	string WebServiceUrl,
									string Username,
									string Password,
									string LocalDataDirectory,
									ProgressBar ProgressBar,
									TextBox TextBox,
									Label StatusText)
		{
			this.webServiceUrl			=	WebServiceUrl;
			this.username				=	Username;
			this.password				=	Password;
			this.localDataDirectory		=	LocalDataDirectory;
			this.progressBar			=	ProgressBar;
			this.textBox				=	TextBox;
			this.statusText				=	StatusText;

			// The whole sync runs inside the constructor and updates the supplied controls
			// directly, so the constructor returns only after the run has finished or failed.
			this.syncronize();
		}

		private void syncronize()
		{
			// syncronize
			try
			{
				// checkCredentials must come first because it creates fps; getListOfFiles needs
				// fps, and every later step needs both lists.
				if (this.checkCredentials() == true)
				{
					this.getListOfFiles();
					this.receiveNewerRemoteFiles();
					this.sendNewerLocalFiles();
					// Runs last but uses the lists gathered before any transfer, so a file just
					// downloaded by receiveNewerRemoteFiles is not in localFiles and is not
					// rechecked here.
					this.compareFiles();
					
					this.statusText.Text		=	"ForestPad Syncronized...";
					this.addToLog("ForestPad Syncronized...");
					this.syncFinish();
				}
				else
				{
					this.statusText.Text		=	"Credential check failed...";
					this.addToLog("Credential check failed...");
					this.addToLog("Make sure internet connection is configured...");
					this.addToLog("Check Username and Password in Settings...");
					this.syncFinish();
				}
			}
			catch (Exception exc)
			{
				// Errors from listing, XML or date parsing, or file I/O land here; the remaining
				// steps are skipped and the bar is still filled.
				this.statusText.Text		=	"Syncronize Failed...";
				this.addToLog("Syncronize Error: " + exc.ToString());
				this.syncFinish();
			}
		}

		/// <summary>
		/// Reconciles files known to both sides. A pair matches only when both Filename and Guid
		/// are equal, and the Updated strings are parsed with DateTime.Parse to pick a direction: a
		/// later remote stamp downloads and overwrites the local copy, a later local stamp uploads
		/// it, and equal stamps only log.
		/// </summary>
		void compareFiles()
		{
			// compare file lists
			foreach	(DataRow localRow in this.localFiles.Tables["FileList"].Rows)
			{
				foreach (DataRow remoteRow in remoteFiles.Tables["FileList"].Rows)
				{
					// A file with the same name but a different guid is treated as unrelated and
					// left untouched.
					if (localRow["Filename"].ToString()	==	remoteRow["Filename"].ToString() &&
						localRow["Guid"].ToString()		==	remoteRow["Guid"].ToString())
					{
						this.addToLog("Same Id: " + localRow["Guid"].ToString());

						if (DateTime.Parse(remoteRow["Updated"].ToString())	==	DateTime.Parse(localRow["Updated"].ToString()))
						{
							this.addToLog("Files are identical...");
						}
						else if (DateTime.Parse(remoteRow["Updated"].ToString())	>	DateTime.Parse(localRow["Updated"].ToString()))
						{
							this.addToLog("Newer remote file...");
							this.addToLog("Getting from server...");
							
							// retrieve remote file
							string forestXml	= fps.OpenFileFromServer(remoteRow["Filename"].ToString(), this.username, this.password);
							// Line feeds from the service become CR LF before the text is written.
							forestXml			= forestXml.Replace("\n", "\r\n");
							// save file to disk
							StreamWriter forestfile		=	new StreamWriter(this.localDataDirectory + remoteRow["Filename"].ToString(), false, Encoding.UTF8);
							forestfile.Write(forestXml);
							forestfile.Flush();
							forestfile.Close();
							forestfile					=	null;
						}
						else if (DateTime.Parse(remoteRow["Updated"].ToString())	< DateTime.Parse(localRow["Updated"].ToString()))
						{
							this.addToLog("Newer local file...");
							
							if (this.fps.SaveFileToServer(localRow["Filename"].ToString(),
								this.getFileContents(localRow["Filename"].ToString()),
								this.username, this.password))
							{
								this.addToLog(localRow["Filename"].ToString() + " sent to server...");
							}
							else
							{
								this.addToLog("Send " + localRow["Filename"].ToString() + " failed...");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads a local file whole as UTF-8 for upload; a missing file throws, which aborts the
		/// sync through the catch in syncronize.
		/// </summary>
		string getFileContents(string Filename)
		{
			StreamReader sr					=	new StreamReader(this.localDataDirectory + Filename, Encoding.UTF8);
			string returnedValue			=	sr.ReadToEnd();
			sr.Close();
			sr								=	null;
			return returnedValue;
		}
		
		/// <summary>
		/// Uploads each local file whose name has no match in the remote list; only the name is
		/// compared here, not the guid or timestamps.
		/// </summary>
		void sendNewerLocalFiles()
		{
			this.addToLog("Checking local files...");
			this.addToLog("-----------------------------");
			// iterate local files array
			foreach (DataRow localRow in this.localFiles.Tables["FileList"].Rows)
			{
				this.incrementProgress();
				this.addToLog("lF: " + localRow["Filename"].ToString());
				this.addToLog("lC: " + localRow["Created"].ToString());
				this.addToLog("lU: " + localRow["Updated"].ToString());
				if (this.localFileExistsRemotely(localRow["Filename"].ToString())	==	false)
				{
					// send local file to server
					this.addToLog("Send file (" + localRow["Filename"].ToString() + ")");
					
					// The boolean result only selects the log line, so a failed upload does not
					// stop the loop.
					if (this.fps.SaveFileToServer(localRow["Filename"].ToString(),
						this.getFileContents(localRow["Filename"].ToString()),
						this.username, this.password))
					{
						this.addToLog(localRow["Filename"].ToString() + " sent to server...");
					}
					else
					{
						this.addToLog("Send file (" + localRow["Filename"].ToString() + ") failed...");
					}
				}
				else
				{
					this.addToLog("No action taken...");
				}
				
				this.addToLog("-----------------------------");
			}
		}

		/// <summary>
		/// Scans the whole remote list with no early exit, stepping the progress bar once per row.
		/// It returns true if any row has exactly the same name, using a case-sensitive string
		/// compare.
		/// </summary>
		bool localFileExistsRemotely(string filename)
		{
			bool returnValue		=	false;
			
			foreach (DataRow remoteRow in this.remoteFiles.Tables["FileList"].Rows)
			{
				this.incrementProgress();
				// compare actual filename variable
				if (remoteRow["Filename"].ToString()	==	filename)
				{
					returnValue	=	true;
				}
			}
			
			return returnValue;
		}

		/// <summary>
		/// Downloads remote files whose name is absent from the local list; names that fail
		/// isPlainFileName are logged and skipped before any path is built from them.
		/// </summary>
		void receiveNewerRemoteFiles()
		{
			this.addToLog("-----------------------------");
			this.addToLog("Checking remote files...");
			this.addToLog("-----------------------------");
			foreach (DataRow remoteRow in this.remoteFiles.Tables["FileList"].Rows)
			{
				this.incrementProgress();
				this.addToLog("rF: " + remoteRow["Filename"].ToString());
				this.addToLog("rC: " + remoteRow["Created"].ToString());
				this.addToLog("rU: " + remoteRow["Updated"].ToString());
				if (this.isPlainFileName(remoteRow["Filename"].ToString())	==	false)
				{
					this.addToLog("Invalid file name, no action taken...");
				}
				else if (this.remoteFileExistsLocally(remoteRow["Filename"].ToString())	==	false)
				{
					// receive remote file
					string forestXml	= fps.OpenFileFromServer(remoteRow["Filename"].ToString(), this.username, this.password);
					forestXml			= forestXml.Replace("\n", "\r\n");
					// save file to disk
					StreamWriter forestfile		=	new StreamWriter(this.localDataDirectory + remoteRow["Filename"].ToString(), false, Encoding.UTF8);
					forestfile.Write(forestXml);
					this.addToLog("get: " + remoteRow["Filename"].ToString());
					forestfile.Flush();
					forestfile.Close();
					forestfile					=	null;
				}
				else
				{
					this.addToLog("No action taken...");
				}
				
				this.addToLog("-----------------------------");
			}
		}

		/// <summary>
		/// Accepts a name only if it is non-empty, contains no platform-invalid file-name
		/// characters (these include directory separators) and is not . or ..; so "a.forestPad"
		/// passes while "sub/a.forestPad" fails.
		/// </summary>
		private bool isPlainFileName(string filename)
		{
			return !String.IsNullOrEmpty(filename) &&
				filename.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
				filename != "." && filename != "..";
		}

		/// <summary>
		/// Same scan as localFileExistsRemotely but over the local list, also with no early exit.
		/// </summary>
		bool remoteFileExistsLocally(string filename)
		{
			bool returnValue		=	false;
		
			foreach (DataRow localRow in this.localFiles.Tables["FileList"].Rows)
			{
				this.incrementProgress();
				// compare actual filename variable
				if (localRow["Filename"].ToString()	==	filename)
				{
					returnValue	=	true;
				}
			}
			
			return returnValue;
		}

		/// <summary>
		/// Builds a DataSet shaped like the remote one, with one FileList row per *.forestPad file.
		/// Guid, Created and Updated come from the root element's attributes. A file that lacks one
		/// of them, or is not well-formed XML, throws and aborts the sync.
		/// </summary>
		DataSet getLocalFileList()
		{
			DataSet returnValue				=	new DataSet();
			DataTable dataTable				=	new DataTable("FileList");
			DataColumn dataColumn			=	new DataColumn("Guid", Type.GetType("System.String"));
			DataColumn dataColumn1			=	new DataColumn("Filename", Type.GetType("System.String"));
			DataColumn dataColumn2			=	new DataColumn("Created", Type.GetType("System.String"));
			DataColumn dataColumn3			=	new DataColumn("Updated", Type.GetType("System.String"));
			DataRow dataRow;
			// Add the DataColumns to the DataTable
			dataTable.Columns.Add(dataColumn);
			dataTable.Columns.Add(dataColumn1);
			dataTable.Columns.Add(dataColumn2);
			dataTable.Columns.Add(dataColumn3);

			returnValue.Tables.Add(dataTable);
			
			// iterate for forestPad files in data directory
			DirectoryInfo dir				=	new DirectoryInfo(this.localDataDirectory);
			FileInfo[] finfos				=	dir.GetFiles("*.forestPad");
			foreach (FileInfo finfo in finfos)
			{
				// instantiate XmlDocument and load XML from file
				XmlDocument doc				=	new XmlDocument();
				doc.Load(this.localDataDirectory + finfo.Name);
				// get a reference to the ForestPad xmlNode
				XmlNode forestRoot			=	doc.DocumentElement;
				
				dataRow						=	dataTable.NewRow();
				dataRow["Filename"]			=	finfo.Name;
				dataRow["Guid"]				=	forestRoot.Attributes["guid"].Value;
				dataRow["Created"]			=	forestRoot.Attributes["created"].Value;
				dataRow["Updated"]			=	forestRoot.Attributes["updated"].Value;
				returnValue.Tables["FileList"].Rows.Add(dataRow);
			}

			return returnValue;
		}

		/// <summary>
		/// Gets a dataset of both remote and local file names guids and updated (dates).
		/// </summary>
		void getListOfFiles()
		{
			this.addToLog("Requesting list of remote files...");
			// Later steps index FileList and its Filename, Guid, Created and Updated columns by
			// name, so the returned DataSet must have them.
			this.remoteFiles			=	this.fps.GetRemoteFileList(this.username, this.password);
			this.addToLog("Received list of remote files...");

			this.addToLog("Requesting list of local files...");
			this.localFiles				=	this.getLocalFileList();
			this.addToLog("Received list of local files...");
		}
		
		/// <summary>
		/// Points a new proxy at the configured URL and calls IsUser; any exception, such as no
		/// network, is logged and yields false instead of propagating.
		/// </summary>
		bool checkCredentials()
		{
			bool returnValue		=	false;
	
			try
			{
				// connect to web service
				this.addToLog("Connecting to ForestPad service...");
				this.fps				=	new ForestPadService.ForestPadService();
				this.fps.Url			=	this.webServiceUrl;
				this.addToLog("Connected...");
				
				// validate user's username and password
				this.addToLog("Checking user credentials...");
				if (fps.IsUser(this.username, this.password)	==	false)
				{
					this.addToLog("Check for (" + this.username + ") failed.");
				}
				else
				{
					this.addToLog("Check for (" + this.username + ") succeeded.");
					returnValue	= true;
				}
			}
			catch (Exception exc)
			{
				this.addToLog("Problem: " + exc.ToString());
			}
			
			return returnValue;
		}

		private void incrementProgress()
		{
			// Wraps instead of overflowing: at 100 the value drops to 0 and then steps to 1, so a
			// long run cycles the bar repeatedly.
			if (this.progressBar.Value		>=	100)
			{
				this.progressBar.Value		=	0;
			}
			
			this.progressBar.Value++;
			this.progressBar.Update();
		}

		private void addToLog(string NewLine)
		{
			// Prepends so the newest line is on top, reassigning the whole text each time; every
			// log line also steps the progress bar.
			string newText		=	this.textBox.Text;
			this.textBox.Text	=	newText.Insert(0, NewLine + "\r\n");
			this.incrementProgress();
			// Repaints the container at once so the log updates while the sync is still running
			// inside the same call.
			this.textBox.Parent.Update();
		}

		private void progressReset()
		{
			this.progressBar.Value		=	0;
			this.progressBar.Update();
		}

		private void syncFinish()
		{
			// Fills the bar to mark the run over, whether it succeeded, failed the credential
			// check or threw.
			this.progressBar.Value		=	100;
			this.progressBar.Update();
		}
	}
}
