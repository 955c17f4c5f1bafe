namespace SYSARO.HzzoAgentLib
{
public static class Auxiliary
{
	// Max total length for rtput includintg ellipsis
	public static string Cut(string s, ushort maxLen)
	{
		// maxLen must leave room for the two-dot ellipsis; for example, Cut("abcdef", 4) returns
		// "ab..".
		if( maxLen < "..".Length ) throw new ArgumentOutOfRangeException(nameof(maxLen));
		if( string.IsNullOrEmpty(s) || s.Length < maxLen )
			return s;
		if( s.Length == maxLen )
			return s.EndsWith("..") ? s.TrimEnd('.') + ".." : s;

		return s[..(maxLen - "..".Length)] + "..";
	}

	// Returns false if the file doesn't exist, and trhows an exception if file open fails.
	public static bool ReadTextFile(string path, out string contents)
	{
		bool exists = File.Exists(path);
		contents = exists ? File.ReadAllText(path) : "";
		return exists;
	}
	
	// Returns null if the string is null or empty.
	public static string? ReNull(string s) => string.IsNullOrEmpty(s) ? null : s;

	/// <summary>
	/// The index is compared with the lower bound because IndexOf returns lower bound minus 1 when
	/// the element is not found.
	/// </summary>
	public static bool IsInArray<T>(T elt, T[] arr) where T:struct
		=> arr.GetLowerBound(0) <= Array.IndexOf(arr, elt);

	// -------- DateTime ---------

	// The DateTime argument is mostly flawed for computings because it has .Kind and not uniform resolution.
	// However, it is the main duty type in .NET, and its .Kind and Timeszone service can be useful.

	// -- When DateTime must be used as the container of short date, --
	// -- or when interacting with generic code, call this method:   --

	public static DateTime TrimToDay(DateTime dtm) => dtm.Date;

	// -- Do not use when all resolution must be preserved, e.g. when processing measurements with ts: --

	public static DateTime TrimToSec(this DateTime dtm)
		=> new DateTime(dtm.Year, dtm.Month, dtm.Day, dtm.Hour, dtm.Minute, dtm.Second);
	
	public static DateTime? TrimToSecOpt(this DateTime? dtm)
		=> dtm is null ? null : TrimToSec(dtm.Value);

	/// <summary>
	/// The end of the day is 23:59:59 at whole-second resolution, with ticks and Kind dropped.
	/// </summary>
	public static DateTime ToEndOfDaySec(this DateTime dtm) => new DateTime(dtm.Year, dtm.Month, dtm.Day, 23, 59, 59);
	public static DateTime ToStartOfDaySec(this DateTime dtm) => new DateTime(dtm.Year, dtm.Month, dtm.Day, 0, 0, 0);
}
}
