/*
 * Runs the COM class against an in-process UserServiceStub on a free loopback port, loaded from
 * accounts.xml. xUnit builds a new instance for each test and calls Dispose after it, so every
 * test gets a fresh stub, fresh data and a fresh client. The tests check the HRESULTs and
 * last-error texts the class reports, and read mailed passwords and reset codes straight from
 * stub.Data.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using ArchiwizacjaNet;
using Xunit;

public class ArchiwizacjaTests : IDisposable
{
	private UserServiceStub stub;

	private CoArchiwizacjaNet archiwizacja = new CoArchiwizacjaNet();

	public ArchiwizacjaTests()
	{
		// Port 0 lets the system pick a free port; the listener is stopped at once so that the
		// stub can bind it.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		int port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		// Reloading the file per test keeps changes such as deleted archives or new passwords from
		// reaching other tests.
		stub = new UserServiceStub(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.xml"), port);
		stub.Start();
		archiwizacja.SetServiceUrl("http://localhost:" + port);
	}

	public void Dispose()
	{
		stub.Stop();
	}

	private void LoginJan()
	{
		archiwizacja.Login("jan@localhost", "tajne123");
	}

	private int Refused(Action call)
	{
		// Fails the test unless the call throws COMException, and returns its HRESULT for
		// comparison.
		return Assert.Throws<COMException>(call).ErrorCode;
	}

	[Fact]
	public void CreatedAccountSignsInOnceActivated()
	{
		archiwizacja.CreateAccount("nowy@localhost", "LIC-2001");
		// Index 2 assumes accounts.xml holds two accounts, so the new one is appended third.
		string mailed = stub.Data.Accounts[2].Password;
		// The stub refuses an inactive account with AccountState.Inactive, which the class is
		// expected to report as E_INVALIDARG, while a wrong password below gives E_ACCESSDENIED.
		Assert.Equal(CoArchiwizacjaNet.E_INVALIDARG, Refused(() => archiwizacja.Login("nowy@localhost", mailed)));
		archiwizacja.ActivateAccount("nowy@localhost", mailed, "LIC-2001", "nowe");
		archiwizacja.Login("nowy@localhost", "nowe");
		// The new account has no archives, and the class is expected to return null rather than an
		// empty array.
		Assert.Null(archiwizacja.ListArchives());
		archiwizacja.GetActiveNextSubscriptionInfo(out SubscriptionInfoGT active, out bool isNextAvailable, out SubscriptionInfoGT next);
		// A demo account gets a single subscription term, so there is no next one.
		Assert.False(isNextAvailable);
		// Activation replaced the mailed password with the new one, so the old one now fails
		// authentication.
		Assert.Equal(CoArchiwizacjaNet.E_ACCESSDENIED, Refused(() => archiwizacja.Login("nowy@localhost", mailed)));
		Assert.Equal("Nieprawidłowy adres e-mail lub hasło.", archiwizacja.GetLastError());
	}

	[Fact]
	public void CredentialsAreReadBackOnlyOnceSet()
	{
		string email, password;
		// Before SetCredentials or Login there are no credentials to return, so the call is
		// expected to throw with the text checked below.
		Assert.Throws<ArgumentException>(() => archiwizacja.GetCredentials(out email, out password));
		Assert.Equal("Nie ustawiono parametrów logowania", archiwizacja.GetLastError());
		archiwizacja.SetCredentials("jan@localhost", "tajne123");
		archiwizacja.GetCredentials(out email, out password);
		Assert.Equal("tajne123", password);
	}

	[Fact]
	public void ChangedEmailAndPasswordReplaceTheOldOnes()
	{
		LoginJan();
		archiwizacja.ChangeEmail("jan2@localhost");
		archiwizacja.ChangePassword("nowe");
		Refused(() => archiwizacja.Login("jan@localhost", "nowe"));
		// Both the old address and the old password must now be refused.
		Refused(() => archiwizacja.Login("jan2@localhost", "tajne123"));
		archiwizacja.Login("jan2@localhost", "nowe");
	}

	[Fact]
	public void FailedChangePasswordKeepsTheOldOne()
	{
		LoginJan();
		// With the listener closed the call cannot reach the server, and the stored password must
		// stay as it was.
		stub.Stop();
		Refused(() => archiwizacja.ChangePassword("nowe"));
		Assert.Equal("Serwer e-archiwizacji nie odpowiada. Spróbuj ponownie później", archiwizacja.GetLastError());
		archiwizacja.GetCredentials(out string email, out string password);
		Assert.Equal("tajne123", password);
	}

	[Fact]
	public void SubscriptionsShowLimitsAndUsageCountedFromTheArchives()
	{
		LoginJan();
		SubscriptionInfoGT subscription = archiwizacja.GetSubscriptionInfo();
		// The expected values follow accounts.xml: TotalByteCount sums all archives (1048576 +
		// 2097152 = 3145728), while UploadedByteCount counts only archives dated on or after the
		// term's start, here the 2097152-byte one.
		Assert.Equal(new DateTime(2026, 1, 1).ToLongDateString(), subscription.UploadCount.From);
		Assert.Equal(10, subscription.Definition.MaxUploadCount.Max);
		Assert.Equal(3145728, subscription.TotalByteCount);
		Assert.Equal(2097152, subscription.UploadedByteCount.Used);
		archiwizacja.GetActiveNextSubscriptionInfo(out SubscriptionInfoGT active, out bool isNextAvailable, out SubscriptionInfoGT next);
		Assert.Equal(1, active.UploadCount.Used);
		Assert.True(isNextAvailable);
		Assert.Equal(new DateTime(2100, 12, 31).ToLongDateString(), next.DateTo);
		Assert.Null(next.UploadCount.From);
	}

	[Fact]
	public void ArchivesAreListedReadAndDeleted()
	{
		LoginJan();
		// Index 1 relies on archives being listed in the order the data file holds them.
		ArchiveInfoGT archive = archiwizacja.ListArchives()[1];
		Assert.Equal("Firma2026 " + new DateTime(2026, 3, 15, 9, 0, 0), archive.Name + " " + archive.Date);
		Assert.Equal(new[] { "faktury.dbf", "kontrahenci.dbf" }, archiwizacja.LisArchiveFiles("Firma2025"));
		Assert.Equal(2097152, archiwizacja.GetArchiveInfo("Firma2026").Length);
		archiwizacja.DeleteArchives("Firma2026");
		// A name with no archive gives a default struct whose Name is null.
		Assert.Null(archiwizacja.GetArchiveInfo("Firma2026").Name);
		Assert.Single(archiwizacja.ListArchives());
	}

	[Fact]
	public void PasswordIsResetWithTheMailedCodeOnly()
	{
		archiwizacja.GetResetPasswordCode("jan@localhost", "LIC-1001");
		// A wrong code is answered with false, not with an exception.
		Assert.False(archiwizacja.ResetPassword("jan@localhost", "zly kod", "nowe"));
		// The mailed code is read from the stub, since the stub only prints it to the console.
		Assert.True(archiwizacja.ResetPassword("jan@localhost", stub.Data.Accounts[0].ResetCode, "nowe"));
		archiwizacja.Login("jan@localhost", "nowe");
	}
}
