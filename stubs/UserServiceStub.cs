// Stand-in for the archive service, which can't be had here: a SOAP server for UserServiceClient that
// keeps the accounts of an XML file in memory and "mails" passwords and reset codes to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using ArchiwizacjaNet.UserServiceClient;

public class Data
{
	public SubscriptionDefinition Demo;
	public List<Account> Accounts;
}

public class Account
{
	public string Email;
	public string Password;
	public string LicNumber;
	public bool Active;
	public string ResetCode;
	public List<Subscription> Subscriptions = new List<Subscription>();
	public List<Archive> Archives = new List<Archive>();
}

public class Archive
{
	public ArchiveInfo Info;
	public string[] Files;
}

public class Refusal : Exception
{
	public ArchiveServiceException Detail;

	public Refusal(string message, ServiceErrorType type = ServiceErrorType.OperationFailed, AccountState state = AccountState.Active) : base(message)
	{
		Detail = new ArchiveServiceException { Type = type, Message = message, StateDetails = new AccountStateDetails { State = state } };
	}
}

public class UserServiceStub
{
	private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

	public Data Data;

	private HttpListener listener = new HttpListener();

	public UserServiceStub(string dataFile, int port)
	{
		using (Stream stream = File.OpenRead(dataFile))
		{
			Data = (Data)Serializer(typeof(Data), "Data").Deserialize(stream);
		}
		listener.Prefixes.Add("http://localhost:" + port + "/");
	}

	public static void Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
		new UserServiceStub(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.xml"), port).Start();
		Console.WriteLine("Port " + port);
		Thread.Sleep(Timeout.Infinite);
	}

	public void Start()
	{
		listener.Start();
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Stop()
	{
		listener.Close();
	}

	private void Serve()
	{
		try
		{
			while (true)
			{
				Answer(listener.GetContext());
			}
		}
		catch (Exception) when (!listener.IsListening)
		{
		}
	}

	// Calls the method named as the Body's first element; a refusal is answered as a fault.
	private void Answer(HttpListenerContext context)
	{
		XmlDocument request = new XmlDocument();
		request.Load(context.Request.InputStream);
		XmlElement call = (XmlElement)request.GetElementsByTagName("Body", SoapNs)[0].FirstChild;
		MethodInfo method = GetType().GetMethod(call.LocalName);
		object[] args = method.GetParameters().Select(p => Read(call[p.Name, UserService.Ns], p.ParameterType)).ToArray();
		MemoryStream body = new MemoryStream();
		using (XmlWriter writer = XmlWriter.Create(body))
		{
			writer.WriteStartElement("soap", "Envelope", SoapNs);
			writer.WriteStartElement("soap", "Body", SoapNs);
			try
			{
				object result = method.Invoke(this, args);
				writer.WriteStartElement(call.LocalName + "Response", UserService.Ns);
				if (method.ReturnType != typeof(void))
				{
					Serializer(method.ReturnType, call.LocalName + "Result").Serialize(writer, result);
				}
			}
			catch (TargetInvocationException ex)
			{
				Refusal refusal = ex.InnerException as Refusal ?? new Refusal(ex.InnerException.Message);
				context.Response.StatusCode = 500;
				writer.WriteStartElement("soap", "Fault", SoapNs);
				writer.WriteElementString("faultcode", "soap:Server");
				writer.WriteElementString("faultstring", refusal.Message);
				writer.WriteStartElement("detail");
				Serializer(typeof(ArchiveServiceException), "ArchiveServiceException").Serialize(writer, refusal.Detail);
			}
			writer.WriteEndDocument();
		}
		context.Response.ContentType = "text/xml; charset=utf-8";
		context.Response.Close(body.ToArray(), false);
	}

	private static object Read(XmlElement element, Type type)
	{
		return element == null ? null : Serializer(type, element.LocalName).Deserialize(new XmlNodeReader(element));
	}

	private static XmlSerializer Serializer(Type type, string root)
	{
		return new XmlSerializer(type, new XmlRootAttribute(root) { Namespace = UserService.Ns });
	}

	// Only ActivateAccount takes an inactive account.
	private Account Find(UserCredentials credentials, bool activating = false)
	{
		Account account = credentials == null ? null : Data.Accounts.Find(a => a.Email == credentials.Email);
		if (account == null || account.Password != credentials.Password)
		{
			throw new Refusal("Nieprawidłowy adres e-mail lub hasło.", ServiceErrorType.AuthentiactionFailed);
		}
		if (!account.Active && !activating)
		{
			throw new Refusal("Konto nie zostało aktywowane.", ServiceErrorType.AuthentiactionFailed, AccountState.Inactive);
		}
		return account;
	}

	private void CheckUnused(string email)
	{
		if (Data.Accounts.Exists(a => a.Email == email))
		{
			throw new Refusal("Ten adres e-mail jest już używany.");
		}
	}

	private static string Mail(string email, string what)
	{
		string code = Guid.NewGuid().ToString("N").Substring(0, 8);
		Console.WriteLine("[e-mail do " + email + "] " + what + ": " + code);
		return code;
	}

	// The stub serves no downloads.
	private Subscription Usage(Account account, Subscription term)
	{
		ArchiveInfo[] uploaded = account.Archives.Select(a => a.Info).Where(a => a.Date >= term.DateFrom).ToArray();
		return new Subscription
		{
			DateFrom = term.DateFrom,
			DateTo = term.DateTo,
			Definition = Data.Demo,
			TotalByteCount = account.Archives.Sum(a => a.Info.Length),
			UploadCount = new LimitUsage<int> { From = term.DateFrom, Used = uploaded.Length },
			UploadedByteCount = new LimitUsage<long> { From = term.DateFrom, Used = uploaded.Sum(a => a.Length) },
			DownloadCount = new LimitUsage<int> { From = term.DateFrom },
			DownloadedByteCount = new LimitUsage<long> { From = term.DateFrom }
		};
	}

	public void Login(UserCredentials credentials)
	{
		Find(credentials);
	}

	public void ActivateAccount(UserCredentials credentials, string licNumber, string newPassword)
	{
		Account account = Find(credentials, true);
		if (account.Active || account.LicNumber != licNumber)
		{
			throw new Refusal("Nie można aktywować konta.");
		}
		account.Active = true;
		account.Password = newPassword;
	}

	public void CreateDemoAccount(string email, string licNumber)
	{
		CheckUnused(email);
		SubscriptionDefinition demo = Data.Demo;
		DateTime now = DateTime.Now;
		DateTime end = demo.DefaultLengthUnit == TimeUnit.Day ? now.AddDays(demo.DefaultLength) : demo.DefaultLengthUnit == TimeUnit.Month ? now.AddMonths(demo.DefaultLength) : now.AddYears(demo.DefaultLength);
		Account account = new Account { Email = email, LicNumber = licNumber, Password = Mail(email, "hasło") };
		account.Subscriptions.Add(new Subscription { DateFrom = now, DateTo = end });
		Data.Accounts.Add(account);
	}

	public void ChangeEmail(UserCredentials credentials, string newEmail)
	{
		Account account = Find(credentials);
		CheckUnused(newEmail);
		account.Email = newEmail;
	}

	public void ChangePassword(UserCredentials credentials, string newPassword)
	{
		Find(credentials).Password = newPassword;
	}

	public Subscription GetSubscriptionInfo(UserCredentials credentials)
	{
		return GetNewSubscriptionsInfo(credentials)[0];
	}

	// The subscription that covers now and the next one after it, or null in its place.
	public Subscription[] GetNewSubscriptionsInfo(UserCredentials credentials)
	{
		Account account = Find(credentials);
		DateTime now = DateTime.Now;
		Subscription active = account.Subscriptions.Find(t => t.DateFrom <= now && now < t.DateTo);
		if (active == null)
		{
			throw new Refusal("Brak aktywnej subskrypcji.");
		}
		Subscription next = account.Subscriptions.Find(t => t.DateFrom >= active.DateTo);
		return new Subscription[] { Usage(account, active), next == null ? null : Usage(account, next) };
	}

	public ArchiveInfo[] ListArchives(UserCredentials credentials)
	{
		return Find(credentials).Archives.Select(a => a.Info).ToArray();
	}

	public string[] ListArchiveFiles(UserCredentials credentials, string archiveName)
	{
		return Find(credentials).Archives.Where(a => a.Info.Name == archiveName).SelectMany(a => a.Files).ToArray();
	}

	public ArchiveInfo GetArchiveInfo(UserCredentials credentials, string archiveName)
	{
		return Find(credentials).Archives.Select(a => a.Info).FirstOrDefault(a => a.Name == archiveName);
	}

	public void DeleteArchives(UserCredentials credentials, string archiveName)
	{
		Find(credentials).Archives.RemoveAll(a => a.Info.Name == archiveName);
	}

	public void SendResetPasswordCode(string email, string licNumber)
	{
		Account account = Data.Accounts.Find(a => a.Email == email && a.LicNumber == licNumber);
		if (account == null)
		{
			throw new Refusal("Nieprawidłowy adres e-mail lub numer licencji.");
		}
		account.ResetCode = Mail(email, "kod resetu hasła");
	}

	public bool ResetPassword(string email, string resetCode, string newPassword)
	{
		Account account = Data.Accounts.Find(a => resetCode != null && a.Email == email && a.ResetCode == resetCode);
		if (account == null)
		{
			return false;
		}
		account.Password = newPassword;
		account.ResetCode = null;
		return true;
	}
}
