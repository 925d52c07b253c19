using System.IO;
using Xunit;

namespace ZalveDex.Tests
{
    /// <summary>
    /// Counts served by the online stand-in (stubs/http, data in tests/data/online.json), which
    /// tests/run starts on ports 18080 (HTTP) and 18443 (HTTPS).
    /// </summary>
    public class OnlineCountTests
    {
        public OnlineCountTests()
        {
            AgentFolder.Reset();
        }

        // Two profiles on one server count once; a wrong password on another server counts
        // nothing (SharePoint and OneDrive log the failure).
        [Theory]
        [InlineData("Exchange Online", "contoso.com", "fabrikam.com", "MailboxInfo.dat", 4, false)]
        [InlineData("Exchange OnPremise", "localhost:18443", "127.0.0.1:18443", "MailboxInfo.dat", 4, false)]
        [InlineData("SharePoint Online", "http://127.0.0.1:18080/sites/hr", "http://localhost:18080/sites/hr", "SPInfo.dat", 3, true)]
        [InlineData("OneDrive for Business", "http://127.0.0.1:18080", "http://localhost:18080", "OneDriveInfo.dat", 2, true)]
        public void CountsEachServerOnce(string component, string server, string otherServer, string file, int total, bool logsError)
        {
            AgentFolder.WriteProfile("a", 1, component, "admin@contoso.com", "Tenant#1", server);
            AgentFolder.WriteProfile("b", 2, component, "admin@contoso.com", "Tenant#1", server);
            AgentFolder.WriteProfile("c", 3, component, "admin@contoso.com", "wrong", otherServer);

            new UpdationAgent().UpdateUserCount();

            Assert.Equal(SysazoEncryption.EncryptString(total.ToString()), File.ReadAllText(AgentFolder.In(file)));
            Assert.Equal(logsError, AgentFolder.ErrorLog("ErrorLogs").Contains("(401) Unauthorized"));
        }
    }
}
