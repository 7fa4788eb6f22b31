/*
 * Wraps a SOAP user-service proxy in a COM-visible class, so a COM client can sign in, manage the
 * account, read subscription limits and list or delete archives. The constructor creates one
 * proxy, and the other methods reuse it; SetServiceUrl should run before any call that needs a
 * non-default endpoint. Email and password are cached in a UserCredentials object and sent with
 * each account call. Every failure goes through HandleException, which stores a readable message
 * for GetLastError and rethrows it as a COMException with an HRESULT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using ArchiwizacjaNet.UserServiceClient;

namespace ArchiwizacjaNet
{

    [ClassInterface(ClassInterfaceType.None)]
	[Guid("D8FBAF00-FBB2-41e4-9A76-21DC9D3787E6")]
	public class CoArchiwizacjaNet : IArchiwizacjaNet
	{
		/// <summary>
		/// The HRESULT bit patterns are above int.MaxValue, so unchecked is needed to store them as
		/// negative ints for the COMException error code.
		/// </summary>
		public const int E_FAIL = unchecked((int)0x80004005);

		public const int E_ACCESSDENIED = unchecked((int)0x80070005);

		public const int E_INVALIDARG = unchecked((int)0x80070057);

		/// <summary>
		/// Created once in the constructor and shared by all calls, so a Url set by SetServiceUrl
		/// stays in effect for every later request.
		/// </summary>
		private UserService userSvc;

		/// <summary>
		/// Null until Login, ActivateAccount or SetCredentials runs. Methods that pass it to the
		/// service do not check it first.
		/// </summary>
		private UserCredentials userCredentials;

		/// <summary>
		/// Overwritten on each error and never cleared on success, so after a call that succeeds it
		/// may still hold an older message.
		/// </summary>
		private string lastError = "";

		public CoArchiwizacjaNet()
		{
			userSvc = new UserService();
			// ServerCertificateValidationCallback is a process-wide static, so every instance
			// replaces it for all HTTPS traffic in the process, not just this proxy.
			ServicePointManager.ServerCertificateValidationCallback = ValidateRemoteCertificate;
		}

		public void SetServiceUrl(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				// The configured ServiceAddress is appended to the caller's base URL as plain
				// text, so the base must end where the suffix expects; a null or empty url keeps
				// the previous endpoint.
				userSvc.Url = url + Properties.Settings.Default.ServiceAddress;
			}
		}

		public string GetLastError()
		{
			return lastError;
		}

		public void Login(string email, string password)
		{
			try
			{
				// The credentials are cached before the call, so they stay set even when the
				// service rejects the login.
				userCredentials = new UserCredentials();
				userCredentials.Email = email;
				userCredentials.Password = password;
				userSvc.Login(userCredentials);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		public void ActivateAccount(string email, string password, string licNumber, string newPassword)
		{
			try
			{
				userCredentials = new UserCredentials();
				userCredentials.Email = email;
				userCredentials.Password = password;
				userSvc.ActivateAccount(userCredentials, licNumber, newPassword);
				// The new password is cached only after the service accepts the activation; if the
				// call throws, the old password stays cached.
				userCredentials.Password = newPassword;
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		public void CreateAccount(string email, string licNumber)
		{
			try
			{
				userSvc.CreateDemoAccount(email, licNumber);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		public void SetCredentials(string email, string password)
		{
			userCredentials = new UserCredentials();
			userCredentials.Email = email;
			userCredentials.Password = password;
		}

		/// <summary>
		/// Unlike the other methods, this throws ArgumentException directly instead of a
		/// COMException, though it still sets lastError.
		/// </summary>
		public void GetCredentials(out string email, out string password)
		{
			if (userCredentials != null)
			{
				email = userCredentials.Email;
				password = userCredentials.Password;
				return;
			}
			lastError = "Nie ustawiono parametrów logowania";
			throw new ArgumentException(lastError);
		}

		public void ChangeEmail(string email)
		{
			try
			{
				// The cached email is replaced only after the service call returns, so a failure
				// leaves the old email in place.
				userSvc.ChangeEmail(userCredentials, email);
				userCredentials.Email = email;
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		public void ChangePassword(string newPassword)
		{
			try
			{
				userSvc.ChangePassword(userCredentials, newPassword);
				userCredentials.Password = newPassword;
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		public SubscriptionInfoGT GetSubscriptionInfo()
		{
			try
			{
				Subscription subscription = userSvc.GetSubscriptionInfo(userCredentials);
				return SubscriptionToSubscriptionInfoGT(subscription, true);
			}
			catch (Exception ex)
			{
				HandleException(ex);
				// Never reached, because HandleException always throws; the compiler still needs a
				// return value on this path.
				return default(SubscriptionInfoGT);
			}
		}

		public void GetActiveNextSubscriptionInfo(out SubscriptionInfoGT activeSubscription, out bool isNextAvailable, out SubscriptionInfoGT nextSubscription)
		{
			activeSubscription = default(SubscriptionInfoGT);
			nextSubscription = default(SubscriptionInfoGT);
			isNextAvailable = false;
			try
			{
				// Index 0 is read as the active subscription and index 1 as the next. A null entry
				// at index 1 means no next one, while an array shorter than two elements throws
				// and is reported as the generic error.
				Subscription[] newSubscriptionsInfo = userSvc.GetNewSubscriptionsInfo(userCredentials);
				activeSubscription = SubscriptionToSubscriptionInfoGT(newSubscriptionsInfo[0], true);
				if (newSubscriptionsInfo[1] != null)
				{
					// Usage counters are not copied for the next subscription, so they keep their
					// default values.
					nextSubscription = SubscriptionToSubscriptionInfoGT(newSubscriptionsInfo[1], false);
					isNextAvailable = true;
				}
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		public ArchiveInfoGT[] ListArchives()
		{
			try
			{
				List<ArchiveInfo> list = new List<ArchiveInfo>(userSvc.ListArchives(userCredentials));
				// An empty list returns null rather than an empty array.
				if (list.Count == 0)
				{
					return null;
				}
				ArchiveInfoGT[] result = new ArchiveInfoGT[list.Count];
				int index = 0;
				foreach (ArchiveInfo item in list)
				{
					result[index].Name = item.Name;
					// DateTime.ToString uses the current culture, so the date text can differ
					// between machines.
					result[index].Date = item.Date.ToString();
					result[index].Length = item.Length;
					result[index].Complete = item.Complete;
					index++;
				}
				return result;
			}
			catch (Exception ex)
			{
				HandleException(ex);
				return null;
			}
		}

		public string[] LisArchiveFiles(string archiveName)
		{
			try
			{
				return userSvc.ListArchiveFiles(userCredentials, archiveName);
			}
			catch (Exception ex)
			{
				HandleException(ex);
				return null;
			}
		}

		public ArchiveInfoGT GetArchiveInfo(string archiveName)
		{
			try
			{
				ArchiveInfo archiveInfo = userSvc.GetArchiveInfo(userCredentials, archiveName);
				// A null reply from the service returns a default ArchiveInfoGT, which the caller
				// cannot tell apart from an archive with empty fields.
				if (archiveInfo == null)
				{
					return default(ArchiveInfoGT);
				}
				ArchiveInfoGT archiveInfoGT = default(ArchiveInfoGT);
				archiveInfoGT.Name = archiveInfo.Name;
				archiveInfoGT.Length = archiveInfo.Length;
				archiveInfoGT.Date = archiveInfo.Date.ToString();
				archiveInfoGT.Complete = archiveInfo.Complete;
				return archiveInfoGT;
			}
			catch (Exception ex)
			{
				HandleException(ex);
				return default(ArchiveInfoGT);
			}
		}

		public void DeleteArchives(string archiveName)
		{
			try
			{
				userSvc.DeleteArchives(userCredentials, archiveName);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		public void GetResetPasswordCode(string email, string licNumber)
		{
			try
			{
				userSvc.SendResetPasswordCode(email, licNumber);
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		public bool ResetPassword(string email, string resetCode, string newPassword)
		{
			try
			{
				return userSvc.ResetPassword(email, resetCode, newPassword);
			}
			catch (Exception ex)
			{
				HandleException(ex);
				return false;
			}
		}

		private void HandleException(Exception ex)
		{
			// Starts as E_FAIL; only an authentication failure reported by the service replaces it.
			int errno = E_FAIL;
			// A NullReferenceException is treated as not signed in, whatever caused it. One
			// example is GetActiveNextSubscriptionInfo receiving a null array.
			if (ex is NullReferenceException)
			{
				lastError = "Musisz być zalogowany aby wykonać wybraną operację.";
			}
			else if (ex is SoapException)
			{
				// The SOAP fault detail is parsed as an ArchiveServiceException in the service
				// namespace, and the server's own message becomes lastError.
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(ArchiveServiceException), UserService.Ns);
				TextReader textReader = new StringReader((ex as SoapException).Detail.InnerXml);
				ArchiveServiceException archiveServiceException = (ArchiveServiceException)xmlSerializer.Deserialize(textReader);
				if (archiveServiceException.Type == ServiceErrorType.AuthentiactionFailed)
				{
					// An inactive account maps to E_INVALIDARG, any other failed sign-in to
					// E_ACCESSDENIED, so the caller can tell activation apart from wrong credentials.
					errno = archiveServiceException.StateDetails.State == AccountState.Inactive ? E_INVALIDARG : E_ACCESSDENIED;
				}
				lastError = archiveServiceException.Message;
			}
			else if (ex is WebException)
			{
				// ConnectFailure gets its own fixed text. Trust and secure-channel failures pass
				// on the framework message so certificate problems stay visible. Every other
				// status gets a general connection message.
				switch ((ex as WebException).Status)
				{
				default:
					lastError = "Nie można połączyć się z serwerem e-archiwizacji. Sprawdź połączenie internetowe i spróbuj ponownie.";
					break;
				case WebExceptionStatus.ConnectFailure:
					lastError = "Serwer e-archiwizacji nie odpowiada. Spróbuj ponownie później";
					break;
				case WebExceptionStatus.TrustFailure:
				case WebExceptionStatus.SecureChannelFailure:
					lastError = (ex as WebException).Message;
					break;
				}
			}
			else
			{
				lastError = "Wystąpił nieokreślony błąd. Proszę spróbować ponownie.";
			}
			// Always throws, so no public method returns normally after an error.
			throw new COMException(lastError, errno);
		}

		/// <summary>
		/// Converts the service Subscription to the COM-facing type. Dates become long date strings
		/// in the current culture, and enum units are cast to int.
		/// </summary>
		private SubscriptionInfoGT SubscriptionToSubscriptionInfoGT(Subscription input, bool copyLimitUsage)
		{
			SubscriptionInfoGT result = default(SubscriptionInfoGT);
			result.DateFrom = input.DateFrom.ToLongDateString();
			result.DateTo = input.DateTo.ToLongDateString();
			SubscriptionDefinition definition = input.Definition;
			result.Definition.Name = definition.Name;
			result.Definition.DefaultLength = definition.DefaultLength;
			result.Definition.DefaultLengthUnit = (int)definition.DefaultLengthUnit;
			result.Definition.MaxTotalByteCount = definition.MaxTotalByteCount;
			result.Definition.MaxUploadCount.Max = definition.MaxUploadCount.Max;
			result.Definition.MaxUploadCount.WindowLength = definition.MaxUploadCount.WindowLength;
			result.Definition.MaxUploadCount.WindowLengthUnit = (int)definition.MaxUploadCount.WindowLengthUnit;
			result.Definition.MaxUploadedByteCount.Max = definition.MaxUploadedByteCount.Max;
			result.Definition.MaxUploadedByteCount.WindowLength = definition.MaxUploadedByteCount.WindowLength;
			result.Definition.MaxUploadedByteCount.WindowLengthUnit = (int)definition.MaxUploadedByteCount.WindowLengthUnit;
			result.Definition.MaxDownloadCount.Max = definition.MaxDownloadCount.Max;
			result.Definition.MaxDownloadCount.WindowLength = definition.MaxDownloadCount.WindowLength;
			result.Definition.MaxDownloadCount.WindowLengthUnit = (int)definition.MaxDownloadCount.WindowLengthUnit;
			result.Definition.MaxDownloadedByteCount.Max = definition.MaxDownloadedByteCount.Max;
			result.Definition.MaxDownloadedByteCount.WindowLength = definition.MaxDownloadedByteCount.WindowLength;
			result.Definition.MaxDownloadedByteCount.WindowLengthUnit = (int)definition.MaxDownloadedByteCount.WindowLengthUnit;
			result.TotalByteCount = input.TotalByteCount;
			// When false, the From and Used fields of all four usage counters keep their default
			// values.
			if (copyLimitUsage)
			{
				result.UploadCount.From = input.UploadCount.From.ToLongDateString();
				result.UploadCount.Used = input.UploadCount.Used;
				result.UploadedByteCount.From = input.UploadedByteCount.From.ToLongDateString();
				result.UploadedByteCount.Used = input.UploadedByteCount.Used;
				result.DownloadCount.From = input.DownloadCount.From.ToLongDateString();
				result.DownloadCount.Used = input.DownloadCount.Used;
				result.DownloadedByteCount.From = input.DownloadedByteCount.From.ToLongDateString();
				result.DownloadedByteCount.Used = input.DownloadedByteCount.Used;
			}
			return result;
		}

		private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
		{
			// Only certificates with no policy errors are accepted, so name mismatches or
			// untrusted chains fail the request with a TrustFailure WebException.
			return policyErrors == SslPolicyErrors.None;
		}
	}
}
