using BepInEx.Logging;

namespace NordVPO;

/// <summary>
/// NordVPO's log: every class logs through here to the plug-in's log source, which the plug-in
/// hands over first thing in Awake.
/// </summary>
internal static class Logger
{
    private static ManualLogSource? _log;

    internal static void Init(ManualLogSource log) => _log = log;

    internal static void LogInfo(string message) => _log?.LogInfo(message);

    internal static void LogWarning(string message) => _log?.LogWarning(message);

    internal static void LogError(string message) => _log?.LogError(message);
}
