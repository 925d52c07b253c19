using System.IO;
using System.Text;
using Xunit;

namespace ZalveDex.Tests
{
    public class LicensingTests
    {
        public LicensingTests()
        {
            AgentFolder.Reset();
        }

        [Fact]
        public void StatusFilesReportNoLicenceWithoutTheLicenceManager()
        {
            new UpdationAgent().UpdateLicensingStatus();

            foreach (var name in new[] { "LicensingInfo", "ExchangeLicensingInfo", "SharePointLicensingInfo", "OneDriveLicensingInfo", "DropboxLicensingInfo" })
            {
                var text = File.ReadAllText(AgentFolder.In(name + ".txt"), Encoding.Unicode);
                Assert.Equal("FALSE<#LICBRK#>", SysazoEncryption.DecryptString(text));
            }
        }
    }
}
