// The stand-in for the ForestPad sync web service, which can't be had here: a small SOAP 1.1
// server (SoapCore) with the four calls that the library's ForestPadService client makes, at
// /ForestPadService.asmx on the address given with --urls.
// Settings (appsettings.json or the command line): DataDirectory, where each user's files live
// in a folder of their own, and Accounts, user name to password, e.g. --Accounts:tester=secret.
using System.Data;
using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;
using SoapCore;

WebApplicationBuilder builder = WebApplication.CreateBuilder( args );
builder.Services.AddSoapCore();
builder.Services.AddSingleton<ForestPadService>();
WebApplication app = builder.Build();
((IApplicationBuilder) app).UseSoapEndpoint<ForestPadService>( "/ForestPadService.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer );
app.Run();

[ServiceContract( Namespace = "http://tempuri.org/" )]
public class ForestPadService
{
	private IConfiguration configuration;

	public ForestPadService( IConfiguration Configuration )
	{
		this.configuration = Configuration;
	}

	[OperationContract( Action = "http://tempuri.org/IsUser" )]
	public bool IsUser( string username, string password )
	{
		string listed = this.configuration[ "Accounts:" + username ];
		return listed != null && listed == password;
	}

	/// <summary>
	/// One FileList row per *.forestPad file of the user, read from its root's
	/// guid, created and updated attributes; no rows for an unknown user.
	/// </summary>
	[OperationContract( Action = "http://tempuri.org/GetRemoteFileList" )]
	[return: XmlElement( "GetRemoteFileListResult" )]
	public DataSet GetRemoteFileList( string username, string password )
	{
		DataSet fileList = new DataSet();
		DataTable table = fileList.Tables.Add( "FileList" );
		foreach( string column in new[] { "Guid", "Filename", "Created", "Updated" } )
		{
			table.Columns.Add( column, typeof( string ) );
		}

		if( IsUser( username, password ) )
		{
			foreach( string path in Directory.GetFiles( userDirectory( username ), "*.forestPad" ) )
			{
				XmlDocument doc = new XmlDocument();
				doc.Load( path );
				XmlElement root = doc.DocumentElement;
				table.Rows.Add( root.GetAttribute( "guid" ), Path.GetFileName( path ), root.GetAttribute( "created" ), root.GetAttribute( "updated" ) );
			}
		}
		return fileList;
	}

	[OperationContract( Action = "http://tempuri.org/OpenFileFromServer" )]
	public string OpenFileFromServer( string filename, string username, string password )
	{
		return IsUser( username, password ) ? File.ReadAllText( userFile( username, filename ) ) : "";
	}

	[OperationContract( Action = "http://tempuri.org/SaveFileToServer" )]
	public bool SaveFileToServer( string filename, string contents, string username, string password )
	{
		if( !IsUser( username, password ) )
		{
			return false;
		}
		File.WriteAllText( userFile( username, filename ), contents );
		return true;
	}

	private string userDirectory( string username )
	{
		return Directory.CreateDirectory( Path.Combine( this.configuration[ "DataDirectory" ], username ) ).FullName;
	}

	private string userFile( string username, string filename )
	{
		return Path.Combine( userDirectory( username ), Path.GetFileName( filename ) );
	}
}
