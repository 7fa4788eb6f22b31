/*
 * Drives the COM class from the command line: the first argument becomes the service URL, the next
 * two are used to sign in, then the active subscription, the next one when the class reports it,
 * and every archive with its file names are printed. Any COMException ends the run with exit code
 * 1 after printing the class's last error text and the HRESULT, so a missing argument is not
 * handled here.
 */
using System;
using System.Runtime.InteropServices;
using ArchiwizacjaNet;

// Plays the COM host's part. Usage: Example serverUrl email password
public static class Example
{
	public static int Main(string[] args)
	{
		IArchiwizacjaNet archiwizacja = new CoArchiwizacjaNet();
		try
		{
			archiwizacja.SetServiceUrl(args[0]);
			archiwizacja.Login(args[1], args[2]);
			// next holds data only when isNextAvailable is true, so it is printed only then.
			archiwizacja.GetActiveNextSubscriptionInfo(out SubscriptionInfoGT active, out bool isNextAvailable, out SubscriptionInfoGT next);
			Print(active);
			if (isNextAvailable)
			{
				Print(next);
			}
			// A null array from ListArchives is walked as an empty one, so the loop runs zero
			// times instead of throwing.
			foreach (ArchiveInfoGT archive in archiwizacja.ListArchives() ?? new ArchiveInfoGT[0])
			{
				Console.WriteLine("{0} {1} {2} B complete: {3}", archive.Name, archive.Date, archive.Length, archive.Complete);
				Console.WriteLine("  " + string.Join(", ", archiwizacja.LisArchiveFiles(archive.Name)));
			}
			return 0;
		}
		catch (COMException ex)
		{
			// X8 prints the HRESULT as eight hex digits even when negative, e.g. -1 prints
			// FFFFFFFF.
			Console.WriteLine("{0} (0x{1:X8})", archiwizacja.GetLastError(), ex.ErrorCode);
			return 1;
		}
	}

	private static void Print(SubscriptionInfoGT subscription)
	{
		SubscriptionDefinitionInfoGT definition = subscription.Definition;
		// Only the upload count limit is shown; byte and download limits are left out.
		Console.WriteLine("{0}: {1} - {2}, {3}/{4} B, {5}/{6} uploads", definition.Name, subscription.DateFrom, subscription.DateTo, subscription.TotalByteCount, definition.MaxTotalByteCount, subscription.UploadCount.Used, definition.MaxUploadCount.Max);
	}
}
