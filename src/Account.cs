/*
 * Holds one saved login entry as plain properties. Every flag stays the raw string read from the
 * file, and IsNewAccountItem marks the placeholder entry added after the real accounts.
 */
using Newtonsoft.Json;

public class AccountData
{
    public string SteamID64 { get; set; }
    public string AccountName { get; set; }
    public string PersonaName { get; set; }
    public string RememberPassword { get; set; }
    public string WantsOfflineMode { get; set; }
    public string SkipOfflineModeWarning { get; set; }
    public string AllowAutoLogin { get; set; }
    public string MostRecent { get; set; }
    public string Timestamp { get; set; }
    public string FormattedTimestamp { get; set; }
    public string AvatarPath { get; set; }
    public bool IsNewAccountItem { get; set; }
}
