using UnityEngine;

/// <summary>
/// Deals with all log tasks for the kit (level selection, etc.)
/// </summary>
public class GPCLogs
{
	/// <summary>
	/// Order matters: Log compares levels with &gt;=, so a later member prints fewer messages.
	/// </summary>
	public enum LogLevel
	{
		NONE,
		ALL_EVENTS,
		SOME_EVENTS,
		FEW_EVENTS
	}

	static LogLevel levelToDisplay = LogLevel.SOME_EVENTS;

	public static void SetLevel(LogLevel newLevel) {
		levelToDisplay = newLevel;
	}

	internal static void Log(string log, LogLevel eventLevel) {
		// With SOME_EVENTS set, SOME_EVENTS and FEW_EVENTS messages print but ALL_EVENTS ones do
		// not.
		if (levelToDisplay != LogLevel.NONE && eventLevel >= levelToDisplay) {
			Debug.Log (log);
		}
	}

	internal static void LogWarning(string log)
	{
		// Warnings print as SOME_EVENTS messages do: at ALL_EVENTS or SOME_EVENTS.
		if (levelToDisplay != LogLevel.NONE && levelToDisplay <= LogLevel.SOME_EVENTS) {
			Debug.LogWarning (log);
		}
	}

	internal static void LogError(string log)
	{
		if (levelToDisplay != LogLevel.NONE) {
			Debug.LogError (log);
		}
	}
}
