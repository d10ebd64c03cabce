/*
 * Answers message lookups from one fixed in-memory table keyed by resource name. Each value is a
 * JSON object string, all but one of them built by Message. GetDisplayMessage returns one value,
 * or an empty string for an unknown key. Both prefix queries return the same filtered copy of the
 * table, so the localized and default sets never differ.
 */
using CDXCore.Interfaces;

namespace CDXHost;

/// <summary>
/// The host's translation manager: a small table of made-up messages in the JSON form that
/// ReturnCode reads, enough to reach each branch of the return-code mapper.
/// </summary>
public class MessageTable : ITranslationManager
{
    /// <summary>
    /// This table is static, so every instance shares it and nothing here changes it. Keys starting
    /// with CDXReturnCode_ and keys starting with CPU_ form separate groups under the prefix
    /// queries.
    /// </summary>
    private static readonly Dictionary<string, string> _messages = new()
    {
        ["CDXReturnCode_000000"] = Message("000000", 2, "000", "The test passed."),
        ["CDXReturnCode_000004"] = Message("000004", 7, "004", "The test result is unknown."),
        ["CDXReturnCode_000005"] = Message("000005", 7, "005", "The test did not finish."),
        ["CDXReturnCode_000007"] = Message("000007", 7, "007", "The test was skipped."),
        ["CDXReturnCode_000010"] = Message("000010", 8, "0A1", "The device did not answer."),
        ["CDXReturnCode_000013"] = "{\"Code\": \"000013\", \"Severity\": ",
        ["CDXReturnCode_000016"] = Message("000016", 9, "016", "The message table entry is malformed."),
        ["CPU_CDXReturnCode_995826"] = Message("995826", 8, "1C2", "The native test result could not be read."),
        ["CPU_CDXReturnCode_995800"] = Message("995800", 8, "1C0", "The test could not start."),
    };

    /// <summary>
    /// Only stored; no member of this class reads it.
    /// </summary>
    public string LocalizedResource { get; set; } = string.Empty;

    public string GetDisplayMessage(string resourceKey)
    {
        return _messages.TryGetValue(resourceKey, out string? message) ? message : string.Empty;
    }

    public IDictionary<string, string> GetMessagesThatContainPrefix(string prefix)
    {
        // Uses StartsWith under the current culture and copies the matches into a new dictionary,
        // so callers may change the result without touching the table. For example, prefix "CPU_"
        // gives the two CPU entries and "CDXReturnCode_" gives the other seven.
        return _messages.Where(m => m.Key.StartsWith(prefix)).ToDictionary(m => m.Key, m => m.Value);
    }

    public IDictionary<string, string> GetDefaultMessagesThatContainPrefix(string prefix)
    {
        return GetMessagesThatContainPrefix(prefix);
    }

    private static string Message(string code, int severity, string winDiagsCode, string description)
    {
        // Doubled braces emit literal braces, and the severity goes in as a quoted string. For
        // example, Message("000000", 2, "000", "The test passed.") gives
        // {"Code":"000000","Severity":"2",...} with empty Reason and Action.
        return $"{{\"Code\":\"{code}\",\"Severity\":\"{severity}\",\"WinDiagsCode\":\"{winDiagsCode}\",\"Description\":\"{description}\",\"Reason\":\"\",\"Action\":\"\"}}";
    }
}
