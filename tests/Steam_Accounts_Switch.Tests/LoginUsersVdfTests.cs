/*
 * Parses a sample loginusers.vdf text with VdfConvert.Deserialize and converts it with ToJson. It
 * then checks the root name, both account keys in file order, and every field of each account.
 * Fields flattens an account into "name=value" strings, so one assertion compares a whole account,
 * order included.
 */
using System.Linq;
using Gameloop.Vdf;
using Gameloop.Vdf.JsonConverter;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Steam_Accounts_Switch.Tests
{
    public class LoginUsersVdfTests
    {
        // Button_Start 写出的 loginusers.vdf 须能在下次启动时读回（作业 2、4、5）
        [Fact]
        public void FileWrittenByButtonStartReadsBack()
        {
            // Line breaks mix \r\n and bare \r with tabs, and all of them are skipped as
            // whitespace. PersonaName appears in the VDF text as 爱丽丝 \"A\" C:\\ and must read back
            // as 爱丽丝 "A" C:\, because the backslash pair before the closing quote is one escaped
            // backslash and not an escaped quote.
            string vdf = "\"users\"\r\n{\r\n"
                + "\t\"76561198000000001\"\t\r\t{\r\t\t\"AccountName\"\t\t\"alice\"\r\t\t\"PersonaName\"\t\t\"爱丽丝 \\\"A\\\" C:\\\\\"\r\t\t\"RememberPassword\"\t\t\"1\"\r\t\t\"WantsOfflineMode\"\t\t\"1\"\r\t\t\"SkipOfflineModeWarning\"\t\t\"1\"\r\t\t\"AllowAutoLogin\"\t\t\"1\"\r\t\t\"MostRecent\"\t\t\"1\"\r\t\t\"Timestamp\"\t\t\"1765400000\"\r\t}\r\n"
                + "\t\"76561198000000002\"\t\r\t{\r\t\t\"AccountName\"\t\t\"bob\"\r\t\t\"PersonaName\"\t\t\"Bob\"\r\t\t\"RememberPassword\"\t\t\"0\"\r\t\t\"WantsOfflineMode\"\t\t\"0\"\r\t\t\"SkipOfflineModeWarning\"\t\t\"0\"\r\t\t\"AllowAutoLogin\"\t\t\"0\"\r\t\t\"Timestamp\"\t\t\"1700000000\"\r\t}\r\n"
                + "}\r\n";

            JProperty users = VdfConvert.Deserialize(vdf).ToJson();

            Assert.Equal("users", users.Name);
            var accounts = (JObject)users.Value;
            // Order matters here because Assert.Equal compares the two sequences element by
            // element.
            Assert.Equal(new[] { "76561198000000001", "76561198000000002" }, accounts.Properties().Select(p => p.Name));
            Assert.Equal(
                new[] { "AccountName=alice", "PersonaName=爱丽丝 \"A\" C:\\", "RememberPassword=1", "WantsOfflineMode=1", "SkipOfflineModeWarning=1", "AllowAutoLogin=1", "MostRecent=1", "Timestamp=1765400000" },
                Fields(accounts["76561198000000001"]));
            Assert.Equal(
                new[] { "AccountName=bob", "PersonaName=Bob", "RememberPassword=0", "WantsOfflineMode=0", "SkipOfflineModeWarning=0", "AllowAutoLogin=0", "Timestamp=1700000000" },
                Fields(accounts["76561198000000002"]));
        }

        private static string[] Fields(JToken account)
        {
            // The string cast reads each JValue's text, which lets numbers such as Timestamp
            // compare as the strings the parser stored.
            return ((JObject)account).Properties().Select(f => f.Name + "=" + (string)f.Value).ToArray();
        }
    }
}
