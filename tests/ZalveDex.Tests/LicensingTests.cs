/*
 * Checks how the agent judges licences from the encrypted per-component records, and what it
 * writes or strips as a result. Tests either write no records, so every component reads as
 * unlicensed, or write one record per component so that each can be judged separately. One test
 * checks that an expired file-server trial clears profile settings while another handle holds the
 * profile open.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZalveDex.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Record fields follow the component name and are split by the two break markers; only
        /// whole records built from these constants are used.
        /// </summary>
        const string ExpiredTrial = "<#LEPBRK#>true<#LEPBRK#>100<#LICBRK#>Trial<#LICBRK#>2020-01-01";
        const string NoLicence = "<#LEPBRK#>false<#LEPBRK#>0<#LICBRK#><#LICBRK#>";

        public LicensingTests()
        {
            AgentFolder.Reset();
        }

        /// <summary>
        /// Writes the licence manager's records as it leaves them: a licence file and the
        /// components' records, each line encrypted.
        /// </summary>
        static void WriteLicenceRecords(params string[] records)
        {
            var folder = Path.Combine(AgentFolder.Root, "License");
            Directory.CreateDirectory(folder);
            // The licence file is left empty; only its presence matters here.
            File.WriteAllText(Path.Combine(folder, "SysazoLicense.lnc"), "");
            // One record per line, each encrypted separately, in UTF-16.
            File.WriteAllLines(Path.Combine(folder, "AllCompLnc.dat"), records.Select(SysazoEncryption.EncryptString), Encoding.Unicode);
        }

        [Fact]
        public void StatusFilesReportNoLicenceWithoutTheLicenceManager()
        {
            // No licence records exist, so every component must report no licence.
            new UpdationAgent().UpdateLicensingStatus();

            foreach (var name in new[] { "LicensingInfo", "ExchangeLicensingInfo", "SharePointLicensingInfo", "OneDriveLicensingInfo", "DropboxLicensingInfo" })
            {
                var text = File.ReadAllText(AgentFolder.In(name + ".txt"), Encoding.Unicode);
                // All five status files decrypt to the same no-licence text.
                Assert.Equal("FALSE<#LICBRK#>", SysazoEncryption.DecryptString(text));
            }
        }

        [Fact]
        public void EachComponentIsJudgedByItsOwnRecord()
        {
            // Two records are written together, so each component has to be matched to its own
            // line.
            WriteLicenceRecords("DDC Exchange" + ExpiredTrial, "DDC SharePoint" + NoLicence);
            var agent = new UpdationAgent();
            string exchangeError = "", sharePointError = "";

            Assert.True(agent.GetIfExpired(ref exchangeError, "DDC Exchange"));
            Assert.True(agent.GetIfExpired(ref sharePointError, "DDC SharePoint"));
            // The two components fail for different reasons, so their messages differ.
            Assert.StartsWith("Trial has expired.", exchangeError);
            Assert.StartsWith("No license found.", sharePointError);
        }

        [Fact]
        public void ExpiredTrialStripsFileServerProfiles()
        {
            WriteLicenceRecords("Data Discovery and Classification" + ExpiredTrial);
            var file = AgentFolder.WriteProfile("fs", 1, "windows", "localuser", "pw", "fileserver1");
            var before = AgentFolder.ReadProfile(file);
            before.FileServerConnectionString = "<ServerName>sql1</ServerName>";
            // Gives the expired licence something to clear: a connection string and on-the-fly
            // classification turned on.
            before.OnTheFlyClassification = 1;
            XMLManager.XMLGenerator.SaveXML(file, before, typeof(XMLManager.Profile));

            // The tick thread may be parsing the profile while the user count rewrites it.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                new UpdationAgent().UpdateUserCount();
            }

            var after = AgentFolder.ReadProfile(file);
            Assert.Equal("", after.FileServerConnectionString);
            Assert.Equal(0, after.OnTheFlyClassification);
            // Clearing the settings must also recompute both checksums.
            Assert.NotEqual(before.FileServerDBInfoChecksum, after.FileServerDBInfoChecksum);
            Assert.NotEqual(before.Checksum, after.Checksum);
        }

        [Fact]
        public void SupportIsExpiredWhenTheLicenceManagerGivesNoDate()
        {
            Assert.True(new UpdationAgent().GetIfSupportExpired(new CommonLicenseMgrCs.LicenseAccessor()));
            // Judging support as expired must not leave this file behind.
            Assert.False(File.Exists(Path.Combine(AgentFolder.Root, "MSCilpel.txt")));
        }
    }
}
