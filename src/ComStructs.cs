/*
 * Plain value structs that the COM interface hands to its host: archive entries, and subscription
 * terms with their definition, limits and usage. They mirror the client's XML types field by
 * field, but dates are strings and time units are plain ints rather than DateTime and TimeUnit.
 */
namespace ArchiwizacjaNet
{
	public struct ArchiveInfoGT
	{
		public string Name;
		/// <summary>
		/// The tests expect the same text as DateTime.ToString() of the stored time.
		/// </summary>
		public string Date;
		public long Length;
		public bool Complete;
	}

	public struct SubscriptionInfoGT
	{
		/// <summary>
		/// The tests expect DateTime.ToLongDateString() text in DateFrom, DateTo and the usage From
		/// fields.
		/// </summary>
		public string DateFrom;
		public string DateTo;
		public SubscriptionDefinitionInfoGT Definition;
		public long TotalByteCount;
		public LimitUsageInt UploadCount;
		public LimitUsageLong UploadedByteCount;
		public LimitUsageInt DownloadCount;
		public LimitUsageLong DownloadedByteCount;
	}

	public struct SubscriptionDefinitionInfoGT
	{
		public string Name;
		public int DefaultLength;
		public int DefaultLengthUnit;
		public long MaxTotalByteCount;
		public LimitDefinitionInt MaxUploadCount;
		public LimitDefinitionLong MaxUploadedByteCount;
		public LimitDefinitionInt MaxDownloadCount;
		public LimitDefinitionLong MaxDownloadedByteCount;
	}

	public struct LimitDefinitionInt
	{
		public int Max;
		public int WindowLength;
		public int WindowLengthUnit;
	}

	public struct LimitDefinitionLong
	{
		public long Max;
		public int WindowLength;
		public int WindowLengthUnit;
	}

	public struct LimitUsageInt
	{
		public string From;
		public int Used;
	}

	public struct LimitUsageLong
	{
		public string From;
		public long Used;
	}
}
