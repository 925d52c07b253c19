/*
 * Checks how the agent builds user counts and file-server connection details from profiles and
 * from files written by neighbouring agents. Each test lays out folders under the agent root,
 * writes profiles and runs one agent method, then reads the outputs back or checks the error log.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZalveDex.Tests
{
    public class ProfileTests
    {
        public ProfileTests()
        {
            AgentFolder.Reset();
        }

        [Fact]
        public void SharePointOnPremiseCountComesFromTheSharePointAgent()
        {
            var agentFolder = Path.Combine(AgentFolder.Root, "Agent (SharePoint)");
            Directory.CreateDirectory(agentFolder);
            // The SharePoint agent's site URL matches both profiles' server.
            File.WriteAllText(Path.Combine(agentFolder, "info_sp.dat"), "http://sp2019/sites/hr", Encoding.Unicode);
            File.WriteAllText(Path.Combine(agentFolder, "UserCount.dat"), "42", Encoding.Unicode);
            AgentFolder.WriteProfile("hr", 1, "SharePoint OnPremise", "CORP\\sp", "pw", "http://sp2019/sites/hr");
            AgentFolder.WriteProfile("hr2", 2, "SharePoint OnPremise", "CORP\\sp", "pw", "http://sp2019/sites/hr");

            new UpdationAgent().UpdateUserCount();

            // Two profiles on the same site still give 42, not 84: the site's count is taken once.
            Assert.Equal("42", SysazoEncryption.DecryptString(File.ReadAllText(AgentFolder.In("SPInfo.dat"))));
        }

        [Fact]
        public void FileServerConnectionIsReadFromTheAuditIni()
        {
            var folder = Path.Combine(AgentFolder.Root, "FSA", "SysazoFSASettings");
            Directory.CreateDirectory(folder);
            // The audit settings keep their password reversed, each character XOR 9000.
            var password = new string("secret".Select(c => (char)(c ^ 9000)).Reverse().ToArray());
            // Only the [FileServer1] section matches the profile's server "fileserver1", which
            // differs only in letter case, so the [otherserver] values must not leak in.
            File.WriteAllLines(Path.Combine(folder, "SysazoFSAAuditDBInfo.ini"), new[]
            {
                "[otherserver]", "AUDIT_ServerName=sql0", "AUDIT_DbName=Other", "AUDIT_HostType=Windows",
                "[FileServer1]", "AUDIT_ServerName=sql1", "AUDIT_DbName=AuditDb", "AUDIT_UserName=sa",
                "AUDIT_Password=" + password, "AUDIT_Authentication=0", "AUDIT_HostType=Windows"
            });
            var file = AgentFolder.WriteProfile("fs", 1, "windows", "localuser", "pw", "fileserver1");
            var before = AgentFolder.ReadProfile(file);
            before.OnTheFlyClassification = 1;
            XMLManager.XMLGenerator.SaveXML(file, before, typeof(XMLManager.Profile));

            new UpdationAgent().UpdateFileServerConnectionStringAndChecksum();

            var after = AgentFolder.ReadProfile(file);
            // The password is decoded from the ini form and stored encrypted; the other fields are
            // copied in order.
            Assert.Equal("<ServerName>sql1</ServerName><DBName>AuditDb</DBName><UserName>sa</UserName><Password>"
                + SysazoEncryption.EncryptString("secret") + "</Password><Authentication>0</Authentication>", after.FileServerConnectionString);
            Assert.NotEqual(before.FileServerDBInfoChecksum, after.FileServerDBInfoChecksum);
            // The profile's checksum is expected to equal its new connection checksum.
            Assert.Equal(after.FileServerDBInfoChecksum, after.Checksum);
        }

        [Fact]
        public void UnreadableProfileIsLoggedToErrorLogs()
        {
            // Content that cannot be parsed as a profile.
            File.WriteAllText(AgentFolder.In("Profiles", "broken.xml"), "not xml");

            new UpdationAgent().UpdateUserCount();

            // The log must name the exception type raised while reading the broken profile.
            Assert.Contains("System.InvalidOperationException", AgentFolder.ErrorLog("ErrorLogs"));
        }
    }
}
