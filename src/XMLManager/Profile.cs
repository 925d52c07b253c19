/*
 * Holds a profile as XmlSerializer reads and writes it: its own settings, an AgentInfo element,
 * and a Dataset with the component, credentials, tenant region and share folders.
 */
using System.Collections.Generic;

namespace XMLManager
{
    public class Profile
    {
        public int ProfileID { get; set; }
        public string Name { get; set; }
        public long Checksum { get; set; }
        public string FileServerConnectionString { get; set; }
        public int FileServerDBInfoChecksum { get; set; }
        public int OnTheFlyClassification { get; set; }
        /// <summary>
        /// A null AgentInfo leaves the element out of the XML, since XmlSerializer skips null
        /// members by default.
        /// </summary>
        public AgentInfo AgentInfo { get; set; }
        public Dataset Dataset { get; set; }
    }

    /// <summary>
    /// Present when an agent has been assigned to the profile.
    /// </summary>
    public class AgentInfo
    {
    }

    public class Dataset
    {
        public string Component { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Holds the text SysazoEncryption.EncryptString gives, not the plain password, as the
        /// tests write it.
        /// </summary>
        public string Password { get; set; }
        public string TenantRegion { get; set; }
        public List<Sharefolder> Sharefolders { get; set; }
    }

    public class Sharefolder
    {
        public string Server { get; set; }
    }
}
