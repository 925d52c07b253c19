/*
 * Sets up the agent's folder for the tests. Reset deletes the folders, files and registry keys a
 * run leaves behind, then recreates DDCModule's Profiles, Templates, Tags and Patterns folders.
 * WriteProfile saves a profile XML there with its password encoded, and In, ErrorLog and
 * ReadProfile read back what was written. Every test shares these paths and keys, and the assembly
 * attribute runs the tests one at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using XMLManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveDex.Tests
{
    /// <summary>
    /// The folders the agent reads beside the entry assembly: the test runner, which runs from the
    /// test output folder.
    /// </summary>
    static class AgentFolder
    {
        public static readonly string Root = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        public static readonly string DDC = Path.Combine(Root, "DDCModule");

        /// <summary>
        /// Clears what an earlier test left: the agent's folders and files, and its registry keys.
        /// </summary>
        public static void Reset()
        {
            foreach (var dir in Directory.GetDirectories(Root))
            {
                var name = Path.GetFileName(dir);
                // Only these folders go, plus any whose name contains (SharePoint); other folders
                // beside the runner stay.
                if (name == "DDCModule" || name == "License" || name == "FSA" || name == "Temp" || name.Contains("(SharePoint)"))
                {
                    Directory.Delete(dir, true);
                }
            }
            // File.Delete ignores a file that is absent, so Reset also works on a first run.
            File.Delete(Path.Combine(Root, "LCILPEL.txt"));
            File.Delete(Path.Combine(Root, "MSCilpel.txt"));
            // With throwOnMissingSubKey false, a missing key is skipped; deleting under HKLM needs
            // administrative rights.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Sysazo", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\SysazoAuditor Suite", false);
            // Recreated empty because DDCModule was deleted above; WriteProfile saves into
            // Profiles.
            foreach (var dir in new[] { "Profiles", "Templates", "Tags", "Patterns" })
            {
                Directory.CreateDirectory(Path.Combine(DDC, dir));
            }
        }

        public static string In(params string[] parts)
        {
            // In("OuInfo.dat") gives Root\DDCModule\OuInfo.dat, and In("a", "b") gives
            // Root\DDCModule\a\b.
            return Path.Combine(DDC, Path.Combine(parts));
        }

        /// <summary>
        /// Gives the profile an empty AgentInfo and one share folder whose Server is server;
        /// tenantRegion stays null unless given. Returns the saved file's path.
        /// </summary>
        public static string WriteProfile(string name, int id, string component, string user, string password, string server, string tenantRegion = null)
        {
            var profile = new Profile
            {
                ProfileID = id,
                Name = name,
                AgentInfo = new AgentInfo(),
                Dataset = new Dataset
                {
                    Component = component,
                    Username = user,
                    Password = SysazoEncryption.EncryptString(password),
                    TenantRegion = tenantRegion,
                    Sharefolders = new List<Sharefolder> { new Sharefolder { Server = server } }
                }
            };
            // SaveXML opens with FileMode.Create, so a profile of the same name is overwritten.
            var file = Path.Combine(DDC, "Profiles", name + ".xml");
            XMLGenerator.SaveXML(file, profile, typeof(Profile));
            return file;
        }

        public static Profile ReadProfile(string file)
        {
            return (Profile)XMLParser.ParseXML(file, typeof(Profile));
        }

        public static string ErrorLog(string folder)
        {
            var file = Path.Combine(DDC, folder, "ErrorLog.txt");
            // A missing log reads as empty, so Assert.Contains fails instead of the read throwing.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
