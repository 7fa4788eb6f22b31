/*
 * SOAP client over SoapHttpClientProtocol: each method packs its arguments into an object array in
 * parameter order and calls Invoke with the operation name, and methods with a result cast element
 * 0 of the returned array. The XML types below, all in namespace Ns, carry credentials, archive
 * and subscription data and the fault detail. The stub in this program reads requests by these
 * same element names and namespace, so renaming a method, parameter or field changes what it
 * receives.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ArchiwizacjaNet.UserServiceClient
{
	// SOAP 1.1 document/literal client of the archive service.
	[WebServiceBinding(Namespace = Ns)]
	public class UserService : SoapHttpClientProtocol
	{
		/// <summary>
		/// Shared by the binding, every XML type and the stub's elements; a change here must be
		/// matched on the server.
		/// </summary>
		public const string Ns = "http://cloudservices.example/ArchiwizacjaWChmurze";

		public UserService()
		{
			Url = "http://localhost:8080" + Properties.Settings.Default.ServiceAddress;
		}

		/// <summary>
		/// Document/literal with wrapped parameters: the request body holds one element named after
		/// the method, and each argument is a child element named after its parameter.
		/// </summary>
		[SoapDocumentMethod]
		public void Login(UserCredentials credentials)
		{
			Invoke("Login", new object[] { credentials });
		}

		[SoapDocumentMethod]
		public void ActivateAccount(UserCredentials credentials, string licNumber, string newPassword)
		{
			Invoke("ActivateAccount", new object[] { credentials, licNumber, newPassword });
		}

		[SoapDocumentMethod]
		public void CreateDemoAccount(string email, string licNumber)
		{
			Invoke("CreateDemoAccount", new object[] { email, licNumber });
		}

		[SoapDocumentMethod]
		public void ChangeEmail(UserCredentials credentials, string newEmail)
		{
			Invoke("ChangeEmail", new object[] { credentials, newEmail });
		}

		[SoapDocumentMethod]
		public void ChangePassword(UserCredentials credentials, string newPassword)
		{
			Invoke("ChangePassword", new object[] { credentials, newPassword });
		}

		[SoapDocumentMethod]
		public Subscription GetSubscriptionInfo(UserCredentials credentials)
		{
			// Invoke returns the return value first, followed by any out values, hence element 0.
			return (Subscription)Invoke("GetSubscriptionInfo", new object[] { credentials })[0];
		}

		/// <summary>
		/// Lets entries of the returned array be nil and read back as null, so a missing second
		/// entry keeps its position instead of shortening the array.
		/// </summary>
		[SoapDocumentMethod]
		[return: XmlArrayItem(IsNullable = true)]
		public Subscription[] GetNewSubscriptionsInfo(UserCredentials credentials)
		{
			return (Subscription[])Invoke("GetNewSubscriptionsInfo", new object[] { credentials })[0];
		}

		[SoapDocumentMethod]
		public ArchiveInfo[] ListArchives(UserCredentials credentials)
		{
			return (ArchiveInfo[])Invoke("ListArchives", new object[] { credentials })[0];
		}

		[SoapDocumentMethod]
		public string[] ListArchiveFiles(UserCredentials credentials, string archiveName)
		{
			return (string[])Invoke("ListArchiveFiles", new object[] { credentials, archiveName })[0];
		}

		[SoapDocumentMethod]
		public ArchiveInfo GetArchiveInfo(UserCredentials credentials, string archiveName)
		{
			return (ArchiveInfo)Invoke("GetArchiveInfo", new object[] { credentials, archiveName })[0];
		}

		[SoapDocumentMethod]
		public void DeleteArchives(UserCredentials credentials, string archiveName)
		{
			Invoke("DeleteArchives", new object[] { credentials, archiveName });
		}

		[SoapDocumentMethod]
		public void SendResetPasswordCode(string email, string licNumber)
		{
			Invoke("SendResetPasswordCode", new object[] { email, licNumber });
		}

		[SoapDocumentMethod]
		public bool ResetPassword(string email, string resetCode, string newPassword)
		{
			// The cast unboxes the returned value, so a missing result would throw rather than
			// give false.
			return (bool)Invoke("ResetPassword", new object[] { email, resetCode, newPassword })[0];
		}
	}

	/// <summary>
	/// Sent with every call that needs a signed-in user, as a child element of the call.
	/// </summary>
	[XmlType(Namespace = UserService.Ns)]
	public class UserCredentials
	{
		public string Email;
		public string Password;
	}

	[XmlType(Namespace = UserService.Ns)]
	public class ArchiveInfo
	{
		public string Name;
		/// <summary>
		/// Carried as xs:dateTime and converted to text by the COM structs.
		/// </summary>
		public DateTime Date;
		public long Length;
		public bool Complete;
	}

	[XmlType(Namespace = UserService.Ns)]
	public class Subscription
	{
		public DateTime DateFrom;
		public DateTime DateTo;
		public SubscriptionDefinition Definition;
		public long TotalByteCount;
		public LimitUsage<int> UploadCount;
		public LimitUsage<long> UploadedByteCount;
		public LimitUsage<int> DownloadCount;
		public LimitUsage<long> DownloadedByteCount;
	}

	[XmlType(Namespace = UserService.Ns)]
	public class LimitUsage<T>
	{
		public DateTime From;
		public T Used;
	}

	[XmlType(Namespace = UserService.Ns)]
	public class SubscriptionDefinition
	{
		public string Name;
		public int DefaultLength;
		public TimeUnit DefaultLengthUnit;
		public long MaxTotalByteCount;
		public LimitDefinition<int> MaxUploadCount;
		public LimitDefinition<long> MaxUploadedByteCount;
		public LimitDefinition<int> MaxDownloadCount;
		public LimitDefinition<long> MaxDownloadedByteCount;
	}

	[XmlType(Namespace = UserService.Ns)]
	public class LimitDefinition<T>
	{
		public T Max;
		public int WindowLength;
		public TimeUnit WindowLengthUnit;
	}

	/// <summary>
	/// Serialized by member name, so renaming a member changes the value on the wire.
	/// </summary>
	public enum TimeUnit
	{
		Day,
		Month,
		Year
	}

	// The detail of the service's SOAP faults.
	[XmlType(Namespace = UserService.Ns)]
	public class ArchiveServiceException
	{
		public ServiceErrorType Type;
		public string Message;
		public AccountStateDetails StateDetails;
	}

	[XmlType(Namespace = UserService.Ns)]
	public class AccountStateDetails
	{
		/// <summary>
		/// Lets a caller tell a refusal for an inactive account from one for wrong credentials.
		/// </summary>
		public AccountState State;
	}

	public enum ServiceErrorType
	{
		/// <summary>
		/// The member name is the XML value, so its spelling must match the service's exactly.
		/// </summary>
		AuthentiactionFailed,
		OperationFailed
	}

	public enum AccountState
	{
		Active,
		Inactive
	}
}
