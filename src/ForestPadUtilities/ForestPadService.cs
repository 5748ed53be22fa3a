/*
 * Calls the four operations of the ForestPad sync SOAP service: a credential check, a list of the
 * user's remote files as a DataSet, fetching one file's contents as a string, and saving contents
 * under a file name. Every call sends the user name and password again, so the proxy keeps no
 * login state. Each method puts its arguments, in order, into an object array for Invoke and casts
 * the first element of the returned array.
 */
namespace ForestPadUtilities.ForestPadService
{
	using System.Data;
	using System.Web.Services;
	using System.Web.Services.Protocols;

	/// <summary>
	/// Client of the ForestPad sync web service, as a web reference
	/// would make it: SOAP 1.1, document/literal, each answer read
	/// from its MethodResult element. Url is set by the caller.
	/// </summary>
	[WebServiceBinding( Name = "ForestPadServiceSoap", Namespace = "http://tempuri.org/" )]
	public class ForestPadService : SoapHttpClientProtocol
	{
		/// <summary>
		/// The action string matches the Action that the service side declares for IsUser, which is
		/// how the call is routed there.
		/// </summary>
		[SoapDocumentMethod( "http://tempuri.org/IsUser", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/" )]
		public bool IsUser( string username, string password )
		{
			// Invoke returns the response's values with the return value first, so index zero is
			// the answer; the cast throws if another type comes back.
			return (bool) this.Invoke( "IsUser", new object[] { username, password } )[ 0 ];
		}

		[SoapDocumentMethod( "http://tempuri.org/GetRemoteFileList", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/" )]
		public DataSet GetRemoteFileList( string username, string password )
		{
			// The service side fills one table, FileList, with string columns Guid, Filename,
			// Created and Updated, and leaves it empty for a rejected user.
			return (DataSet) this.Invoke( "GetRemoteFileList", new object[] { username, password } )[ 0 ];
		}

		[SoapDocumentMethod( "http://tempuri.org/OpenFileFromServer", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/" )]
		public string OpenFileFromServer( string filename, string username, string password )
		{
			// The service side answers with an empty string when the credentials fail.
			return (string) this.Invoke( "OpenFileFromServer", new object[] { filename, username, password } )[ 0 ];
		}

		[SoapDocumentMethod( "http://tempuri.org/SaveFileToServer", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/" )]
		public bool SaveFileToServer( string filename, string contents, string username, string password )
		{
			// False means the credentials were rejected and nothing was written.
			return (bool) this.Invoke( "SaveFileToServer", new object[] { filename, contents, username, password } )[ 0 ];
		}
	}
}
