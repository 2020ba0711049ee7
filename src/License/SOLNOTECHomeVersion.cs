/*
 * Caches the control system's firmware version, with its major and minor numbers, after the first
 * answer to FIRMWARE? that parses. version() and atLeast() both take the lock and call refresh, so
 * the console command runs only while the version is still unknown. An empty firmware string means
 * the version is unknown.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Reads the control system's firmware version once (via the FIRMWARE? control-system command) so a driver can
	/// refuse to load on a firmware too old for the device features it implements. Compares major.minor only.
	/// </summary>
	public static class SOLNOTECHomeVersion
	{
		private static string firmware = string.Empty;
		private static int firmwareMajor;
		private static int firmwareMinor;

		// FIRMWARE? output not parsed yet: retried within a bounded budget.
		private static int attempts;
		private static int lastAttempt;
		private static readonly object sync = new object();

		public static Action<string> onConsole;
		public static Action<string, Exception> onException;

		public static string version()
		{
			onConsole?.Invoke( "[SOLNOTECHomeVersion.version]" );

			lock ( sync )
			{
				refresh();

				return firmware;
			}
		}

		/// <summary>True when the firmware is at least major.minor (e.g. f4.569). Unknown firmware -> `unknown`.</summary>
		public static bool atLeast( int major, int minor, bool unknown = false )
		{
			onConsole?.Invoke( "[SOLNOTECHomeVersion.atLeast] " + major + "." + minor );

			lock ( sync )
			{
				refresh();

				if ( firmware == string.Empty ) return unknown;

				// For example, with firmware 2.7, atLeast(2, 5) and atLeast(1, 9) are true, while
				// atLeast(2, 8) and atLeast(3, 0) are false.
				return firmwareMajor > major || ( firmwareMajor == major && firmwareMinor >= minor );
			}
		}

		private const int cOAttempts = 3;
		private const int cOCooldown = 60000; // ms between re-probes once the budget is spent

	// Issues FIRMWARE? and parses the answer at most cOAttempts times, each re-probe at least cOCooldown apart.
	// Unparsed after that, the result -- and so every atLeast() verdict -- stays "unknown".
	private static void refresh()
	{
		if (firmware != string.Empty) return;
		// The first three calls each probe. After that, a call probes only when 60000 ms have
		// passed since the last probe, so probing continues but at most once a minute.
		if (attempts >= cOAttempts && Environment.TickCount - lastAttempt < cOCooldown) return;
		attempts++; lastAttempt = Environment.TickCount;
		onConsole?.Invoke("[SOLNOTECHomeVersion.refresh] attempt " + attempts);
		try
		{
			var response = string.Empty;
			var sent = CrestronConsole.SendControlSystemCommand("FIRMWARE?", ref response);
			var match = parseFirmware(response);
			onConsole?.Invoke("[SOLNOTECHomeVersion.refresh] sent=" + sent + " match=" + match.Success);
			if (!match.Success) return;
			firmwareMajor = int.Parse(match.Groups[2].Value);
			firmwareMinor = int.Parse(match.Groups[3].Value);
			// firmware is assigned last, so a non-empty value means major and minor are set. An
			// exception from int.Parse leaves firmware empty and is reported through onException.
			firmware = match.Groups[1].Value;
		}
		catch (Exception exception) { onException?.Invoke("[SOLNOTECHomeVersion.refresh]", exception); }
	}

	// Accepts either of the two answer prefixes.
	private static Match parseFirmware( string response )
	{
		onConsole?.Invoke( "[SOLNOTECHomeVersion.match]" );

		// Match.Empty is returned when neither prefix matches. A null response is searched as
		// empty text.
		var result = Match.Empty;
		foreach ( var prefix in new[] { "RAD", "CE3s" } )
		{
			// Group 1 is the whole version, and groups 2 and 3 are its first two numbers; for
			// example, "RAD: f2.7.14" gives "2.7.14", 2 and 7. An optional f before the digits is
			// skipped.
			result = Regex.Match( response ?? string.Empty, Regex.Escape( prefix ) + @"\s*:\s*f?((\d+)\.(\d+)[\d.]*)" );
			if ( result.Success ) break;
		}
		return result;
	}
	}
}
