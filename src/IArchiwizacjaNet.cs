/*
 * Declares the COM contract a host calls: service URL, sign-in, account management, subscription
 * and archive queries, and password reset. The example and tests catch a failed call's exception
 * and then read its message through GetLastError.
 */
using System.Runtime.InteropServices;

namespace ArchiwizacjaNet
{
	/// <summary>
	/// The GUID fixes the interface identity COM clients bind to, so changing it breaks existing
	/// callers.
	/// </summary>
	[Guid("5C0E2A71-3B8D-4F6A-9E12-7D4B8A6C1F39")]
	public interface IArchiwizacjaNet
	{
		void SetServiceUrl(string url);
		string GetLastError();
		void Login(string email, string password);
		void ActivateAccount(string email, string password, string licNumber, string newPassword);
		void CreateAccount(string email, string licNumber);
		void SetCredentials(string email, string password);
		void GetCredentials(out string email, out string password);
		void ChangeEmail(string email);
		void ChangePassword(string newPassword);
		SubscriptionInfoGT GetSubscriptionInfo();
		/// <summary>
		/// nextSubscription carries data only when isNextAvailable is true.
		/// </summary>
		void GetActiveNextSubscriptionInfo(out SubscriptionInfoGT activeSubscription, out bool isNextAvailable, out SubscriptionInfoGT nextSubscription);
		ArchiveInfoGT[] ListArchives();
		string[] LisArchiveFiles(string archiveName);
		ArchiveInfoGT GetArchiveInfo(string archiveName);
		void DeleteArchives(string archiveName);
		void GetResetPasswordCode(string email, string licNumber);
		bool ResetPassword(string email, string resetCode, string newPassword);
	}
}
