/*
 * Runs UpdationAgent's user count for a windows profile and reads OuInfo.dat, whose lines have the
 * form key<value>: a domain GUID and a count decoded with SysazoEncryption.DecryptString. One test
 * expects both the profile's domain and the trusted one counted. The other expects a failed lookup
 * to be logged under ErrorLogs13 and nothing written.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ZalveDex.Tests
{
    // tests/run serves CORP (trusting DEV) and DEV from tests/data; the GUIDs are those of domains.txt.
    public class ActiveDirectoryTests
    {
        public ActiveDirectoryTests()
        {
            // xUnit builds a new instance for each test, so this Reset runs before every test.
            AgentFolder.Reset();
        }

        [Fact]
        public void EnabledUsersOfTheDomainAndItsTrustedDomainAreCounted()
        {
            AgentFolder.WriteProfile("fs", 1, "windows", @"CORP\admin", "Secret1", "files1");

            new UpdationAgent().UpdateUserCount();

            var counts = File.ReadAllLines(AgentFolder.In("OuInfo.dat")).Select(l => l.TrimEnd('>').Split('<'))
                .ToDictionary(p => p[0], p => SysazoEncryption.DecryptString(p[1]));
            Assert.Equal("2", counts["6f1c2a3b-1111-4c2d-9e8f-0a1b2c3d4e5f"]);
            Assert.Equal("3", counts["8a7b6c5d-2222-4e3f-8a9b-1c2d3e4f5a6b"]);
            Assert.Equal(2, counts.Count);
        }

        [Theory]
        [InlineData(@"CORP\admin", "wrong", "Error Encountered for profile: fs. LdapException: (49) Invalid Credentials")]
        [InlineData(@"NOWHERE\admin", "Secret1", "ndcfoundresult not equal to zero for profile: fs. Value:1355")]
        public void AFailedLookupIsLoggedAndNotCounted(string user, string password, string logged)
        {
            AgentFolder.WriteProfile("fs", 1, "windows", user, password, "files1");

            new UpdationAgent().UpdateUserCount();

            Assert.Contains(logged, AgentFolder.ErrorLog("ErrorLogs13"));
            // The file exists but is empty; ReadAllText would throw on a missing file.
            Assert.Equal("", File.ReadAllText(AgentFolder.In("OuInfo.dat")));
        }
    }
}
