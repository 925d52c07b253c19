/*
 * Runs the built agent as a separate Mono process and checks what its first tick leaves on disk.
 * The test sets up two profiles with leftover .tmp copies, waits for the licensing status file to
 * appear, and then kills the process. It then checks which .tmp files were restored or kept.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ZalveDex.Tests
{
    public class ProgramTests
    {
        public ProgramTests()
        {
            AgentFolder.Reset();
        }

        [Fact]
        public void FirstTickRestoresOrphanedProfilesAndWritesTheLicensingStatus()
        {
            // Creates the registry key without setting any values.
            Registry.LocalMachine.CreateSubKey(@"Software\Sysazo\FileSystemAuditor").Close();
            var orphan = AgentFolder.WriteProfile("orphan", 1, "windows", "localuser", "pw", "fileserver1");
            // Leaves only a .tmp copy, so the profile itself is missing.
            File.Move(orphan, orphan + ".tmp");
            var kept = AgentFolder.WriteProfile("kept", 2, "windows", "localuser", "pw", "fileserver1");
            // Here both the profile and its .tmp exist, and the tick must leave both alone.
            File.Copy(kept, kept + ".tmp");

            var agent = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AgentFolder.Root, "ZalveDex.exe") + "\"") { UseShellExecute = false });
            try
            {
                // Polls for up to 300 times 100 ms, 30 seconds in all, for the status file.
                for (int i = 0; i < 300 && !File.Exists(AgentFolder.In("LicensingInfo.txt")); i++)
                {
                    Thread.Sleep(100);
                }
                // The agent must still be running after its first tick.
                Assert.False(agent.HasExited);
            }
            finally
            {
                // Kills the agent even when an assertion fails, so no process is left running.
                agent.Kill();
            }

            Assert.True(File.Exists(AgentFolder.In("LicensingInfo.txt")));
            Assert.True(File.Exists(orphan));
            Assert.False(File.Exists(orphan + ".tmp"));
            Assert.True(File.Exists(kept + ".tmp"));
            // With no dbinfo.dat there is no database, and the database steps log why.
            Assert.Contains("ConnectionString", AgentFolder.ErrorLog("ErrorLogs2"));
        }
    }
}
