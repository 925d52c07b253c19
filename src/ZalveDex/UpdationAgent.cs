/*
 * Keeps a SQL database and a set of encrypted status files under the DDCModule folder beside the
 * entry executable in step with the XML profile, template, tag and pattern files on disk, and
 * decides whether each product component's licence still allows work. ReadDBInfo loads connection
 * details from dbinfo.dat whenever that file's write time changes, and the database-facing methods
 * call it first so dbInfo and connectionString are set before any data-access object is built.
 * UpdateUserCount counts enabled directory users, mailboxes, SharePoint and OneDrive users per
 * profile, writes the totals to .dat files, and switches off on-the-fly classification in profiles
 * whose licence GetIfExpired reports as expired. GetIfExpired reads back the OuInfo.dat written by
 * an earlier UpdateUserCount run and keeps a grace-period timestamp in the registry. Per-directory
 * write-time dictionaries held by the instance decide which XML files SaveXMLFileData pushes to
 * the database on each pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DataAccessLayer;
using DDCExchangeMBCount;
using Errors;
using Microsoft.Win32;
using OneDriveClassifier;
using SharePointClassifier;
using XMLManager;

namespace ZalveDex
{
    /// <summary>
    /// Instance state is the parsed database info, its timestamp and the four write-time maps, so
    /// one long-lived instance is needed for the change detection to skip unchanged files between
    /// passes.
    /// </summary>
    public class UpdationAgent
    {
        /// <summary>
        /// Null until ReadDBInfo finds a dbinfo.dat with at least six lines; SaveXMLFileData,
        /// UpdateFsrmStatus and UpdateVersionInfo hand whatever it holds to DalSave.
        /// </summary>
        DatabaseInfo dbInfo;
        /// <summary>
        /// Starts at MinValue so the first ReadDBInfo call on an existing dbinfo.dat sees a
        /// different write time and loads it.
        /// </summary>
        DateTime timestampDBInfoFile = DateTime.MinValue;

        /// <summary>
        /// Built by ReadDBInfo from dbInfo and used by the Dal classes in UpdateDataFiles and the
        /// Remove*FromDB helpers; null until dbinfo.dat has been read once.
        /// </summary>
        string connectionString;
        string ddcPath;
        /// <summary>
        /// Holds the full path of the licence file, not a folder; GetIfExpired and UpdateUserCount
        /// strip the file name to get the licence directory.
        /// </summary>
        string LicenseFolderPath = "";


        /// <summary>
        /// Each map is keyed by full file path and holds the last write time already pushed to the
        /// database, one map per XML directory, filled by SaveXMLFileData.
        /// </summary>
        Dictionary<string, DateTime> timeStampProfileFiles = new Dictionary<string, DateTime>();
        Dictionary<string, DateTime> timeStampTemplateFiles = new Dictionary<string, DateTime>();
        Dictionary<string, DateTime> timeStampTagFiles = new Dictionary<string, DateTime>();
        Dictionary<string, DateTime> timeStampPatternFiles = new Dictionary<string, DateTime>();

        public UpdationAgent()
        {
            // Both paths hang off the folder of the entry executable, so moving the executable
            // moves every file this class reads or writes.
            ddcPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\DDCModule";
            LicenseFolderPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\License\\SysazoLicense.lnc";
        }
        public string DDCPath { get { return ddcPath; } }

        void ReadDBInfo()
        {
            var fileName = ddcPath + "\\dbinfo.dat";
            if (File.Exists(fileName))
            {
                FileInfo fileInfo = new FileInfo(fileName);
                var getTimeStamp = fileInfo.LastWriteTime;
                // Any difference, earlier or later, counts as a change, so restoring an older copy
                // of the file also triggers a reload.
                if (timestampDBInfoFile.CompareTo(getTimeStamp) != 0)
                {
                    var dbData = File.ReadAllLines(fileName, System.Text.Encoding.Unicode);
                    // With fewer than six lines nothing is set and the timestamp is not recorded,
                    // so the file is checked again on the next call.
                    if (dbData.Length > 5)
                    {
                        dbInfo = new DatabaseInfo();
                        dbInfo.ServerName = dbData[1];
                        dbInfo.WindowsAuthentication = true;
                        // A flag of 0 selects SQL authentication; any other number keeps Windows
                        // authentication and leaves user name and password unset.
                        if (int.Parse(dbData[2]) == 0)
                        {
                            dbInfo.WindowsAuthentication = false;
                            dbInfo.UserName = dbData[3];
                            // The password line is stored encrypted and only decrypted here into
                            // memory.
                            dbInfo.Password = SysazoEncryption.DecryptString(dbData[4]);
                        }
                        dbInfo.DatabaseName = dbData[5];
                        // InfoUpdated makes SaveXMLFileData push every qualifying file regardless
                        // of its recorded write time.
                        dbInfo.InfoUpdated = true;
                        connectionString = ConnectionStringBuilder.BuildWithDatabase(dbInfo);
                        // The timestamp is recorded only after parsing succeeded, so a file that
                        // threw part-way is re-read on the next call.
                        timestampDBInfoFile = getTimeStamp;

                        IDalSave dalSave = new DalSave(dbInfo);
                        // The repository is created against the new settings each time the file
                        // changes, before any data is saved to it.
                        dalSave.CreateRepository();
                    }

                }
            }
        }

        /// <summary>
        /// Runs in phases: collect SharePoint agent folders, check three component licences and
        /// disable profiles whose licence expired, count users per profile by component, write four
        /// encrypted count files, and finally refresh the licensing status files. Every phase sits
        /// inside one outer try whose failure is logged to ErrorLogs, and several inner steps
        /// swallow or log their own errors so later phases still run.
        /// </summary>
        internal void UpdateUserCount()
        {
            try
            {
                // Receives each agent folder that holds both info_sp.dat and UserCount.dat; the
                // SharePoint OnPremise branch reads counts from these folders.
                List<string> paths = new List<string>();
                try
                {
                    string pathString = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                    // Only direct subfolders of the executable's folder whose names contain
                    // "(SharePoint)" are considered.
                    var subdirectoryEntries = Directory.EnumerateDirectories(pathString);
                    foreach (string eachDirectory in subdirectoryEntries)
                    {
                        if (eachDirectory.Contains("(SharePoint)"))
                        {
                            string sharepointInfoPath = eachDirectory + "\\info_sp.dat";
                            string usercountPath = eachDirectory + "\\UserCount.dat";
                            if (File.Exists(sharepointInfoPath) && File.Exists(usercountPath))
                            {
                                paths.Add(eachDirectory);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is logged and the folders gathered so far remain in paths.
                    IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs");
                    eh.HandleError(ex.ToString());
                }
                // The DDC and DDC Exchange checks share one error string, so the second call
                // overwrites the first; only the returned booleans steer the loop below.
                string licenseError = "";
                // GetIfExpired returns false when the licence file is absent, so without a licence
                // file no profile is changed here.
                bool ddcexpire = GetIfExpired(ref licenseError, "DDC");
                bool ddcExchangeExpire = GetIfExpired(ref licenseError, "DDC Exchange");
                string licenseErrorForDDCSP = "";
                bool ddcSharePointExpire = GetIfExpired(ref licenseErrorForDDCSP, "DDC SharePoint");
                string profilespath = ddcPath + "\\Profiles";
                try
                {
                    // First pass over the profiles, modifying only those whose component licence
                    // has expired; it uses no counts from this run.
                    var profileFiles = Directory.EnumerateFiles(profilespath);
                    foreach (string profileFilePath in profileFiles)
                    {
                        // The test is a substring match on the whole path, so a name such as
                        // a.xml.bak passes while a.Xml does not.
                        if (profileFilePath.Contains(".xml") || profileFilePath.Contains(".XML"))
                        {
                            var profileObj = (Profile)XMLParser.ParseXML(profileFilePath, typeof(Profile));
                            // File-server components (windows, netapp, wincluster) are governed by
                            // the DDC licence.
                            if (profileObj.Dataset.Component == "windows" || profileObj.Dataset.Component == "netapp" || profileObj.Dataset.Component == "wincluster")
                            {
                                if (ddcexpire == true)
                                {
                                    // The old checksum is kept so the replacement below is
                                    // guaranteed to differ from it.
                                    int oldfscheecksum = profileObj.FileServerDBInfoChecksum;
                                    profileObj.FileServerConnectionString = "";
                                    profileObj.OnTheFlyClassification = 0;
                                    // A new Random is seeded from the clock for each profile that
                                    // expires.
                                    System.Random rnd = new System.Random();
                                    int newRandom;
                                    // Redraws until the value differs from the old checksum; with
                                    // Next returning values from 0 to int.MaxValue-1 a repeat is
                                    // rare, so the loop nearly always runs once.
                                    do
                                    {
                                        newRandom = rnd.Next();
                                    } while (newRandom == oldfscheecksum);
                                    profileObj.FileServerDBInfoChecksum = newRandom;
                                    // Checksum receives the current tick count, which differs from
                                    // any earlier save of this profile.
                                    profileObj.Checksum = DateTime.Now.Ticks;
                                    XMLGenerator.SaveXML(profileFilePath, profileObj, typeof(Profile));

                                }
                            }
                            else if (profileObj.Dataset.Component == "Exchange Online" || profileObj.Dataset.Component == "Exchange OnPremise")
                            {
                                // Exchange profiles lose only on-the-fly classification; their
                                // connection string and database checksum are left as they are.
                                if (ddcExchangeExpire)
                                {
                                    profileObj.OnTheFlyClassification = 0;
                                    profileObj.Checksum = DateTime.Now.Ticks;
                                    XMLGenerator.SaveXML(profileFilePath, profileObj, typeof(Profile));
                                }
                            }
                            else if (profileObj.Dataset.Component == "SharePoint Online" || profileObj.Dataset.Component == "SharePoint OnPremise")
                            {
                                // SharePoint profiles are treated like file-server profiles:
                                // connection string cleared, on-the-fly classification off and the
                                // database checksum replaced.
                                if (ddcSharePointExpire)
                                {
                                    int oldfscheecksum = profileObj.FileServerDBInfoChecksum;
                                    profileObj.FileServerConnectionString = "";
                                    profileObj.OnTheFlyClassification = 0;
                                    System.Random rnd = new System.Random();
                                    int newRandom;
                                    do
                                    {
                                        newRandom = rnd.Next();
                                    } while (newRandom == oldfscheecksum);
                                    profileObj.FileServerDBInfoChecksum = newRandom;
                                    profileObj.Checksum = DateTime.Now.Ticks;
                                    XMLGenerator.SaveXML(profileFilePath, profileObj, typeof(Profile));
                                }
                            }
                        }
                    }
                }
                catch
                { }
                // The empty catch above ends the expiry pass at the first profile that fails to
                // parse or lacks a Dataset, leaving later files unchanged and unlogged; counting
                // starts here over the same folder.
                string path = ddcPath + "\\Profiles";

                // AD counts are keyed by domain GUID; the other three are keyed by the lower-cased
                // first share-folder server, and in every dictionary the first value stored for a
                // key is kept, so two profiles on one server or domain are counted once.
                Dictionary<string, int> adUserCountDictionary = new Dictionary<string, int>();
                Dictionary<string, int> ExchangeUserCountDictionary = new Dictionary<string, int>();
                // This dictionary also compares keys without regard to case, on top of the ToLower
                // applied to its keys.
                Dictionary<string, int> SharePointUserCountDictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> OneDriveUserCountDict = new Dictionary<string, int>();

                // Creating the folder keeps the enumeration below from throwing when no profile
                // has been saved yet.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                var files = Directory.EnumerateFiles(path);
                if (Directory.GetFiles(path).Length > 0)
                {
                    foreach (string file in files)
                    {
                        Profile profile = null;
                        try
                        {
                            // A file that fails to parse is logged and skipped so one broken
                            // profile does not stop the count for the others.
                            profile = (Profile)XMLParser.ParseXML(file, typeof(Profile));
                        }
                        catch (Exception ex)
                        {
                            IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs");
                            eh.HandleError(ex.ToString());
                            continue;
                        }
                        // Profiles with an ID below 1 or without agent information are not
                        // counted.
                        if (profile != null && profile.ProfileID >= 1 && profile.AgentInfo != null)
                        {
                            if (profile.Dataset.Component == "windows" || profile.Dataset.Component == "netapp" || profile.Dataset.Component == "wincluster")
                            {
                                try
                                {
                                    var username = profile.Dataset.Username;
                                    var password = SysazoEncryption.DecryptString(profile.Dataset.Password);
                                    // An empty share-folder list makes this line throw, and the
                                    // catch at the end of this branch logs it and moves to the
                                    // next file.
                                    var server = profile.Dataset.Sharefolders.FirstOrDefault().Server;

                                    string domain = string.Empty;
                                    if (username.Contains("\\"))
                                    {
                                        domain = username.Substring(0, username.IndexOf('\\'));

                                        // The flag asks the Windows DsGetDcName call for the
                                        // primary domain controller of the domain.
                                        DcHelper.DSGETDCNAME_FLAGS dsGetDcFlags = DcHelper.DSGETDCNAME_FLAGS.DS_PDC_REQUIRED;
                                        IntPtr ptr = IntPtr.Zero;
                                        // A return of 0 means success and ptr then points to a
                                        // buffer allocated by the system, which must be released
                                        // with NetApiBufferFree.
                                        int ndcFoundResult = DcHelper.DsGetDcName("", domain, 0, string.Empty, dsGetDcFlags, out ptr);

                                        DOMAIN_CONTROLLER_INFO domainControllerObj = new DOMAIN_CONTROLLER_INFO();
                                        if (ndcFoundResult == 0)
                                        {
                                            // Copies the unmanaged DOMAIN_CONTROLLER_INFO into a
                                            // managed struct so the buffer can be freed later
                                            // without losing the address and GUID.
                                            domainControllerObj = (DOMAIN_CONTROLLER_INFO)(System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(DOMAIN_CONTROLLER_INFO)));
                                            // DomainControllerAddress starts with two backslashes;
                                            // trimming them leaves the host name or address for
                                            // the LDAP path, and the profile's credentials are
                                            // used to bind.
                                            using (System.DirectoryServices.DirectoryEntry de = new System.DirectoryServices.DirectoryEntry("LDAP://" + domainControllerObj.DomainControllerAddress.TrimStart(new[] { '\\' }), username, password))
                                            {
                                                using (System.DirectoryServices.DirectorySearcher adSearcher = new System.DirectoryServices.DirectorySearcher(de))
                                                {
                                                    // Selects person/user objects and excludes accounts
                                                    // whose userAccountControl has the disabled bit (2)
                                                    // set, using Active Directory's bitwise-AND matching
                                                    // rule 1.2.840.113556.1.4.803.
                                                    adSearcher.Filter = "(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
                                                    adSearcher.PropertiesToLoad.Add("samaccountname");
                                                    // Setting a page size turns on paged searching, so
                                                    // FindAll returns every match instead of stopping at
                                                    // the server's result size limit.
                                                    adSearcher.PageSize = 1000;
                                                    try
                                                    {
                                                        var results = adSearcher.FindAll();
                                                        // Only the first count seen for a domain GUID is
                                                        // kept; later profiles in the same domain do not add
                                                        // to it.
                                                        if (!adUserCountDictionary.ContainsKey(domainControllerObj.DomainGuid.ToString()))
                                                        {
                                                            adUserCountDictionary.Add(domainControllerObj.DomainGuid.ToString(), results.Count);
                                                        }

                                                        results.Dispose();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // On a failed search the buffer is freed and the
                                                        // loop moves to the next file, so the trusted-domain
                                                        // pass is skipped for this profile; the using blocks
                                                        // still dispose the entry and searcher.
                                                        string msg = @"Error Encountered for profile: " + profile.Name + ". " + ex.ToString();
                                                        IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs13");
                                                        eh.HandleError(msg);
                                                        DcHelper.NetApiBufferFree(ptr);
                                                        continue;
                                                    }

                                                    adSearcher.Dispose();
                                                }
                                                de.Dispose();
                                            }
                                            GC.Collect();
                                            // A second binding to the same controller lists the
                                            // domain's trust objects so users in trusted domains
                                            // are counted as well.
                                            using (System.DirectoryServices.DirectoryEntry de = new System.DirectoryServices.DirectoryEntry("LDAP://" + domainControllerObj.DomainControllerAddress.TrimStart(new[] { '\\' }), username, password))
                                            {
                                                using (System.DirectoryServices.DirectorySearcher adSearcher = new System.DirectoryServices.DirectorySearcher(de))
                                                {
                                                    // Each trustedDomain object describes one trust of
                                                    // the current domain.
                                                    adSearcher.Filter = "(&(objectClass=trustedDomain))";
                                                    try
                                                    {

                                                        var trustedDomainsList = adSearcher.FindAll();


                                                        if (trustedDomainsList.Count > 0)
                                                        {
                                                            foreach (System.DirectoryServices.SearchResult trustedDomainResult in trustedDomainsList)
                                                            {
                                                                // The flat (NetBIOS) name is used to locate the
                                                                // trusted domain's primary controller; a result
                                                                // without a flatname throws and is ignored for that
                                                                // trust only.
                                                                var trustedDomainFlatName = trustedDomainResult.Properties["flatname"][0].ToString();
                                                                IntPtr ptrForTrustedDomain = IntPtr.Zero;
                                                                try
                                                                {
                                                                    // Same primary-controller lookup as for the
                                                                    // profile's own domain, with no computer or site
                                                                    // name given.
                                                                    int trustedDomainNameResult = DcHelper.DsGetDcName(null, trustedDomainFlatName, 0, null, dsGetDcFlags, out ptrForTrustedDomain);
                                                                    if (trustedDomainNameResult == 0)
                                                                    {
                                                                        var trustedDomainControllerObj = (DOMAIN_CONTROLLER_INFO)(System.Runtime.InteropServices.Marshal.PtrToStructure(ptrForTrustedDomain, typeof(DOMAIN_CONTROLLER_INFO)));
                                                                        using (System.DirectoryServices.DirectoryEntry trustedDe = new System.DirectoryServices.DirectoryEntry("LDAP://" + trustedDomainControllerObj.DomainControllerAddress.TrimStart(new[] { '\\' }), username, password))
                                                                        {
                                                                            using (System.DirectoryServices.DirectorySearcher trustedDomainAdSearcher = new System.DirectoryServices.DirectorySearcher(trustedDe))
                                                                            {
                                                                                trustedDomainAdSearcher.Filter = "(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
                                                                                trustedDomainAdSearcher.PropertiesToLoad.Add("samaccountname");
                                                                                trustedDomainAdSearcher.PageSize = 1000;
                                                                                var results = trustedDomainAdSearcher.FindAll();
                                                                                // Keyed by the trusted domain's GUID, so a domain
                                                                                // trusted by several counted domains is stored once.
                                                                                if (!adUserCountDictionary.ContainsKey(trustedDomainControllerObj.DomainGuid.ToString()))
                                                                                {
                                                                                    adUserCountDictionary.Add(trustedDomainControllerObj.DomainGuid.ToString(), results.Count);
                                                                                }
                                                                                results.Dispose();
                                                                                trustedDomainAdSearcher.Dispose();
                                                                            }
                                                                            trustedDe.Dispose();
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    // ignored
                                                                }
                                                                finally
                                                                {
                                                                    // The finally block releases each trusted domain's
                                                                    // buffer whether or not its count succeeded, and
                                                                    // resets the pointer before the next trust.
                                                                    DcHelper.NetApiBufferFree(ptrForTrustedDomain);
                                                                    ptrForTrustedDomain = IntPtr.Zero;
                                                                    GC.Collect();
                                                                }
                                                            }
                                                        }
                                                        trustedDomainsList.Dispose();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A failure while listing or walking trusts is
                                                        // logged; counts already stored, including the
                                                        // profile domain's own, are kept and the branch goes
                                                        // on to free ptr.
                                                        string msg = @"Error Encountered for profile: " + profile.Name + ". " + ex.ToString();
                                                        IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs13");
                                                        eh.HandleError(msg);
                                                    }
                                                    finally
                                                    {
                                                        adSearcher.Dispose();
                                                        GC.Collect();
                                                    }
                                                }
                                                de.Dispose();
                                            }
                                        }
                                        else
                                        {
                                            // A non-zero DsGetDcName result is logged with its
                                            // value and no count is recorded for this profile.
                                            string msg = @"ndcfoundresult not equal to zero for profile: " + profile.Name + ". Value:" + ndcFoundResult;
                                            IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs13");
                                            eh.HandleError(msg);
                                        }
                                        // Frees the primary controller buffer once both passes are
                                        // done.
                                        DcHelper.NetApiBufferFree(ptr);
                                        ptr = IntPtr.Zero;
                                        GC.Collect();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any other failure in the branch, such as decryption or an
                                    // LDAP bind error, is logged and the next file is processed.
                                    string msg = @"Error Encountered for profile: " + profile.Name + ". " + ex.ToString();
                                    IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs13");
                                    eh.HandleError(msg);
                                    continue;
                                }
                            }
                            else if (profile.Dataset.Component == "Exchange Online")
                            {
                                try
                                {
                                    // MailboxCount receives the account, decrypted password,
                                    // tenant region and true for the online case; the error text
                                    // it returns by reference is not inspected, so only thrown
                                    // exceptions are logged.
                                    MailboxCount mbCount = new MailboxCount();
                                    string errormsg = "";
                                    int mbTotal = mbCount.StartMailboxCount(profile.Dataset.Username, SysazoEncryption.DecryptString(profile.Dataset.Password), profile.Dataset.TenantRegion, true, ref errormsg);
                                    if (!ExchangeUserCountDictionary.ContainsKey(profile.Dataset.Sharefolders[0].Server.ToLower()))
                                    {
                                        ExchangeUserCountDictionary.Add(profile.Dataset.Sharefolders[0].Server.ToLower(), mbTotal);
                                    }
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    // Exchange Online and OnPremise failures go to separate log
                                    // folders, ErrorLogs3 and ErrorLogs4.
                                    IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs3");
                                    eh.HandleError(ex.ToString());
                                    continue;
                                }
                            }
                            else if (profile.Dataset.Component == "Exchange OnPremise")
                            {
                                try
                                {
                                    MailboxCount mbCount = new MailboxCount();
                                    string errormsg = "";
                                    var userName = profile.Dataset.Username;
                                    // For on-premises Exchange the first share folder's server
                                    // takes the place of the tenant region and the flag is false.
                                    int mbTotal = mbCount.StartMailboxCount(userName, SysazoEncryption.DecryptString(profile.Dataset.Password), profile.Dataset.Sharefolders.FirstOrDefault().Server, false, ref errormsg);
                                    if (!ExchangeUserCountDictionary.ContainsKey(profile.Dataset.Sharefolders[0].Server.ToLower()))
                                    {
                                        ExchangeUserCountDictionary.Add(profile.Dataset.Sharefolders[0].Server.ToLower(), mbTotal);
                                    }
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs4");
                                    eh.HandleError(ex.ToString());
                                    continue;
                                }
                            }
                            else if (profile.Dataset.Component == "SharePoint Online")
                            {
                                try
                                {
                                    // SharePoint Online users are counted through
                                    // ValidateAndEnumSiteCollSP against the first share folder's
                                    // server value.
                                    var validateAndEnumSiteCollObj = new ValidateAndEnumSiteCollSP();


                                    var noOfUsers = validateAndEnumSiteCollObj.GetUserCount(profile.Dataset.Sharefolders.FirstOrDefault().Server, profile.Dataset.Username, SysazoEncryption.DecryptString(profile.Dataset.Password));
                                    if (!SharePointUserCountDictionary.ContainsKey(profile.Dataset.Sharefolders[0].Server.ToLower()))
                                    {
                                        SharePointUserCountDictionary.Add(profile.Dataset.Sharefolders[0].Server.ToLower(), noOfUsers);
                                    }
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs");
                                    eh.HandleError(ex.ToString());
                                    continue;
                                }
                            }
                            else if (profile.Dataset.Component == "SharePoint OnPremise")
                            {
                                try
                                {
                                    //Try to retrieve the user count from the External SharePoint desktop agent
                                    foreach (string p in paths)
                                    {
                                        // SharePoint OnPremise counts are not queried live; they
                                        // come from the UserCount.dat of an agent folder whose
                                        // info_sp.dat text contains the profile's server value.
                                        if (File.Exists(p + "\\info_sp.dat"))
                                        {
                                            var url = File.ReadAllText(p + "\\info_sp.dat", System.Text.Encoding.Unicode);
                                            // The match is a substring test, so a server value
                                            // contained in another agent's text also matches and
                                            // the first matching folder's count wins.
                                            if (url.Contains(profile.Dataset.Sharefolders[0].Server.ToString()))
                                            {
                                                if (File.Exists(p + "\\UserCount.dat"))
                                                {
                                                    // UserCount.dat is read as UTF-16 and must hold a
                                                    // whole number; Convert.ToInt32 throws otherwise,
                                                    // the catch logs it and the remaining agent folders
                                                    // are not tried for this profile.
                                                    var userCountText = File.ReadAllText(p + "\\UserCount.dat", System.Text.Encoding.Unicode);
                                                    if (!SharePointUserCountDictionary.ContainsKey(profile.Dataset.Sharefolders[0].Server.ToLower()))
                                                    {
                                                        SharePointUserCountDictionary.Add(profile.Dataset.Sharefolders[0].Server.ToLower(), Convert.ToInt32(userCountText));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs");
                                    eh.HandleError(ex.ToString());
                                    continue;
                                }
                            }
                            else if (profile.Dataset.Component == "OneDrive for Business")
                            {


                                // GetOneDriveUserCount also fills this string by reference; only
                                // the numeric result is stored.
                                string strUserCount = "";
                                try
                                {
                                    var validateAndEnumOneDriveObj = new ValidateAndEnumOneDriveUserAccounts();
                                    // OneDrive users are counted through
                                    // ValidateAndEnumOneDriveUserAccounts against the first share
                                    // folder's server value.
                                    var noOfUsers = validateAndEnumOneDriveObj.GetOneDriveUserCount(profile.Dataset.Sharefolders.FirstOrDefault().Server, profile.Dataset.Username, SysazoEncryption.DecryptString(profile.Dataset.Password), ref strUserCount);
                                    if (!OneDriveUserCountDict.ContainsKey(profile.Dataset.Sharefolders[0].Server.ToLower()))
                                    {
                                        OneDriveUserCountDict.Add(profile.Dataset.Sharefolders[0].Server.ToLower(), noOfUsers);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A OneDrive failure is logged and the loop simply continues
                                    // with the next file, since this is the last branch.
                                    IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs");
                                    eh.HandleError(ex.ToString());
                                }
                            }
                        }
                    }
                }
                // OuInfo.dat keeps one line per domain in the form GUID<encrypted count>, which
                // GetIfExpired splits on '<' and trims of '>' before summing; for example two
                // domains with 120 and 30 users give two lines that GetIfExpired adds to 150.
                var dataFile = ddcPath + "\\OuInfo.dat";
                string dataForFile = String.Empty;
                foreach (KeyValuePair<string, int> rec in adUserCountDictionary)
                {
                    dataForFile += rec.Key + "<" + SysazoEncryption.EncryptString(rec.Value.ToString()) + ">" + Environment.NewLine;
                }
                // Strips the trailing line break left after the last record; with no domains
                // counted the file is written empty and GetIfExpired then sums to 0.
                dataForFile = dataForFile.TrimEnd(Environment.NewLine.ToCharArray());
                try
                {
                    // A write failure is ignored, so GetIfExpired keeps using the previous
                    // OuInfo.dat.
                    File.WriteAllText(dataFile, dataForFile);
                }
                catch
                {
                    // ignored
                }

                // Unlike OuInfo.dat, this file holds only one encrypted grand total; servers
                // holding 200 and 50 mailboxes give a stored total of 250.
                var mbDataFile = ddcPath + "\\MailboxInfo.dat";
                int totalMbCount = 0;
                foreach (KeyValuePair<string, int> rec in ExchangeUserCountDictionary)
                {
                    totalMbCount = totalMbCount + rec.Value;
                }
                string dataForMbFile = SysazoEncryption.EncryptString(totalMbCount.ToString());
                // Trims only newline characters at the very end of the encrypted text.
                dataForMbFile = dataForMbFile.TrimEnd(Environment.NewLine.ToCharArray());
                try
                {
                    File.WriteAllText(mbDataFile, dataForMbFile);
                }
                catch
                {
                    // ignored
                }

                // The SharePoint total includes both online and on-premises counts, since both
                // branches fill the same dictionary.
                var spDataFile = ddcPath + "\\SPInfo.dat";
                int totalUserCountForSP = 0;
                foreach (KeyValuePair<string, int> rec in SharePointUserCountDictionary)
                {
                    totalUserCountForSP = totalUserCountForSP + rec.Value;
                }
                string dataForSPFile = SysazoEncryption.EncryptString(totalUserCountForSP.ToString());
                dataForSPFile = dataForSPFile.TrimEnd(Environment.NewLine.ToCharArray());
                try
                {
                    File.WriteAllText(spDataFile, dataForSPFile);
                }
                catch
                {
                    // ignored
                }

                // OneDrive counts are summed the same way into their own file.
                var oneDriveDataFile = ddcPath + "\\OneDriveInfo.dat";
                int totalUserCountForOneDrive = 0;
                foreach (KeyValuePair<string, int> rec in OneDriveUserCountDict)
                {
                    totalUserCountForOneDrive = totalUserCountForOneDrive + rec.Value;
                }
                string dataForOneDriveFile = SysazoEncryption.EncryptString(totalUserCountForOneDrive.ToString());
                dataForOneDriveFile = dataForOneDriveFile.TrimEnd(Environment.NewLine.ToCharArray());
                try
                {
                    File.WriteAllText(oneDriveDataFile, dataForOneDriveFile);
                }
                catch
                {
                    // ignored
                }

                // DDCAllCompLnc.dat is the working copy that GetIfExpired makes from
                // AllCompLnc.dat; when it exists the status files are refreshed and the copy
                // deleted, so the next GetIfExpired call copies a fresh one.
                string updatedLicFilePath = LicenseFolderPath.Replace("SysazoLicense.lnc","");
                string selectedFilePath = updatedLicFilePath + "DDCAllCompLnc.dat";
                if (File.Exists(selectedFilePath))
                {
                    UpdateLicensingStatus();
                    File.Delete(selectedFilePath);
                }            
          }
            catch (Exception ex)
            {
                // Anything not handled by the inner steps, including failures in the last
                // licence-status step, ends the method here with a log entry.
                IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs");
                eh.HandleError(ex.ToString());
            }
        }

        /// <summary>
        /// Queries Win32_NTDomain over WMI on the given host with the supplied credentials and
        /// returns the first DomainControllerAddress found, without its leading backslashes.
        /// Connection or query failures from searcher.Get reach the caller; an empty string comes
        /// back when no entry has the property set.
        /// </summary>
        private string GetDcIpOrName(string hostNameOrAddress, string userName, string password)
        {
            string dcOut = string.Empty;
            System.Management.ManagementScope scope = new System.Management.ManagementScope("\\\\" + hostNameOrAddress + "\\root\\cimv2");
            System.Management.ConnectionOptions options = new System.Management.ConnectionOptions()
            {
                Impersonation = System.Management.ImpersonationLevel.Impersonate,
                Username = userName,
                Password = password
            };
            scope.Options = options;
            System.Management.ObjectQuery query = new System.Management.ObjectQuery("SELECT * from win32_NTDomain");
            System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(scope, query);
            System.Management.ManagementObjectCollection collection = searcher.Get();
            foreach (System.Management.ManagementObject mo in collection)
            {
                try
                {
                    // An entry whose property is null throws on ToString; the catch skips it and
                    // the next entry is tried.
                    dcOut = mo["DomainControllerAddress"].ToString().TrimStart(new char[] { '\\' });
                    break;
                }
                catch { }
            }
            scope = null;
            return dcOut;
        }

        /// <summary>
        /// Reloads database settings, then pushes changed XML files to the database in a fixed
        /// order: profiles, templates, tags, patterns. An exception in one directory, such as a
        /// missing folder, stops the later ones and is logged to ErrorLogs2.
        /// </summary>
        public void UpdateDatabase()
        {
            try
            {
                ReadDBInfo();
                var profilespath = ddcPath + "\\Profiles";
                SaveDirData(profilespath, timeStampProfileFiles, typeof(Profile));
                var templatepath = ddcPath + "\\Templates";
                SaveDirData(templatepath, timeStampTemplateFiles, typeof(Template));
                var tagpath = ddcPath + "\\Tags";
                SaveDirData(tagpath, timeStampTagFiles, typeof(Tag));
                var patternpath = ddcPath + "\\Patterns";
                SaveDirData(patternpath, timeStampPatternFiles, typeof(Pattern));
            }
            catch (Exception ex)
            {
                IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs2");
                eh.HandleError(ex.ToString());
            }
        }

        /// <summary>
        /// Every file in the folder is handed on, whatever its extension, so a non-XML file makes
        /// the parser throw and ends the pass.
        /// </summary>
        void SaveDirData(string path, Dictionary<string, DateTime> map, Type objType)
        {
            var files = Directory.EnumerateFiles(path);
            foreach (var f in files)
            {
                SaveXMLFileData(f, map, objType);
            }
        }

        /// <summary>
        /// Parses one file and saves it when its write time differs from the one recorded in map or
        /// when the database settings were reloaded.
        /// </summary>
        void SaveXMLFileData(string file, Dictionary<string, DateTime> map, Type objType)
        {
            object fileData = XMLParser.ParseXML(file, objType);
            if (fileData is Profile)
            {
                Profile p = (Profile)fileData;
                // Only windows and wincluster profiles reach the database; other profile
                // components return here without being recorded in the map.
                if (p.Dataset.Component != "windows" && p.Dataset.Component != "wincluster")
                {
                    return;
                }
            }


            FileInfo fileInfo = new FileInfo(file);
            var getTimeStamp = fileInfo.LastWriteTime;
            // initially file not exists in map dictionary
            DateTime currTimeStamp = DateTime.MinValue;
            // On a first sighting TryGetValue leaves currTimeStamp at its default, MinValue, and
            // the current time is recorded, so the comparison below differs and the file is saved.
            // Example: first pass stored 10:00, file unchanged at 10:00 on the next pass, so it is
            // skipped unless InfoUpdated is set.
            if (!map.TryGetValue(file, out currTimeStamp))
            {
                map.Add(file, getTimeStamp);
            }
            // if file is modified since last saved (to db) or db is updated
            if (currTimeStamp.CompareTo(getTimeStamp) != 0 || (dbInfo != null && dbInfo.InfoUpdated))
            {
                // The map is updated before SaveData runs, so a save that throws is not repeated
                // on later passes unless the file changes again or InfoUpdated is set.
                map[file] = getTimeStamp;
                object recordsAffected = null;
                IDalSave dalSave = new DalSave(dbInfo);
                // The parsed object of the file's type is passed as is; the row count comes back
                // through recordsAffected and is not used here.
                dalSave.SaveData(fileData, ref recordsAffected);
            }
        }

        /// <summary>
        /// Removes database rows whose XML file no longer exists, first for profiles and then
        /// through the helpers for templates, tags and patterns. A row is kept only when its Name
        /// plus ".xml" matches an enumerated path exactly, so a file saved as Name.XML does not
        /// match and its row is removed. Errors are logged to ErrorLogs2 and stop the later tables.
        /// </summary>
        public void UpdateDataFiles()
        {
            try
            {
                ReadDBInfo();
                List<ProfileTable> newList = new List<ProfileTable>();
                var profilespath = ddcPath + "\\Profiles";
                ProfileDal profileDal = new ProfileDal(connectionString);
                var profileRowList = profileDal.Search();
                foreach (var rec in profileRowList)
                {
                    var fileNameRow = profilespath + "\\" + rec.Name + ".xml";
                    // The folder is enumerated again for each row, so the work grows with rows
                    // times files.
                    string queryResult = Directory.EnumerateFiles(profilespath).Where(item => item == fileNameRow).FirstOrDefault();
                    if (string.IsNullOrEmpty(queryResult))
                    {
                        newList.Add(rec);
                    }
                }
                // Rows to delete are gathered first and removed together, then Save commits the
                // change.
                profileDal.Remove(newList);
                profileDal.Save();
                RemoveTemplatesFromDB();
                RemoveTagsFromDB();
                RemovePatternsFromDB();
            }
            catch (Exception ex)
            {
                IErrorHandler eh = FileErrorHandler.GetErrorHandler(ddcPath + "\\ErrorLogs2");
                eh.HandleError(ex.ToString());
            }
        }
        /// <summary>
        /// Same rule as for profiles, applied to the Templates folder and the template table.
        /// </summary>
        private void RemoveTemplatesFromDB()
        {
            List<TemplateTable> newList = new List<TemplateTable>();
            var templatepath = ddcPath + "\\Templates";
            TemplateDal templateDal = new TemplateDal(connectionString);
            var templateRowList = templateDal.Search();
            foreach (var rec in templateRowList)
            {
                var fileNameRow = templatepath + "\\" + rec.Name + ".xml";
                string queryResult = Directory.EnumerateFiles(templatepath).Where(item => item == fileNameRow).FirstOrDefault();
                if (string.IsNullOrEmpty(queryResult))
                {
                    newList.Add(rec);
                }
            }
            templateDal.Remove(newList);
            templateDal.Save();
        }
        /// <summary>
        /// Same rule applied to the Tags folder and the tag table.
        /// </summary>
        private void RemoveTagsFromDB()
        {
            List<TagTable> newList = new List<TagTable>();
            var tagPath = ddcPath + "\\Tags";
            TagDal tagDal = new TagDal(connectionString);
            var tagRowList = tagDal.Search();
            foreach (var rec in tagRowList)
            {
                var fileNameRow = tagPath + "\\" + rec.Name + ".xml";
                string queryResult = Directory.EnumerateFiles(tagPath).Where(item => item == fileNameRow).FirstOrDefault();
                if (string.IsNullOrEmpty(queryResult))
                {
                    newList.Add(rec);
                }
            }
            tagDal.Remove(newList);
            tagDal.Save();
        }
        /// <summary>
        /// Same rule applied to the Patterns folder and the pattern table.
        /// </summary>
        private void RemovePatternsFromDB()
        {
            List<PatternTable> newList = new List<PatternTable>();
            var patternPath = ddcPath + "\\Patterns";
            PatternDal patternDal = new PatternDal(connectionString);
            var patternRowList = patternDal.Search();
            foreach (var rec in patternRowList)
            {
                var fileNameRow = patternPath + "\\" + rec.Name + ".xml";
                string queryResult = Directory.EnumerateFiles(patternPath).Where(item => item == fileNameRow).FirstOrDefault();
                if (string.IsNullOrEmpty(queryResult))
                {
                    newList.Add(rec);
                }
            }
            patternDal.Remove(newList);
            patternDal.Save();
        }

        /// <summary>
        /// Copies the "Agent DDC Type" registry value into the database as a byte. There is no try
        /// here, so a missing registry key, an unreadable dbinfo.dat or a value outside 0 to 255
        /// (Convert.ToByte throws OverflowException) reaches the caller.
        /// </summary>
        public void UpdateFsrmStatus()
        {
            ReadDBInfo();
            string regKeyPath = @"Sysazo\FileSystemAuditor";
            // The Software key is opened writable, and each segment of the path is then opened
            // writable beneath the previous key; a missing segment leaves regKey null and the next
            // call throws.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software", true);
            foreach (string rk in regKeyPath.Split('\\'))
                regKey = regKey.OpenSubKey(rk, true);

            object agentDDCTypeObj = regKey.GetValue("Agent DDC Type");
            if (agentDDCTypeObj != null)
            {
                // The value is passed to SaveData as a boxed byte.
                byte inputData = Convert.ToByte(agentDDCTypeObj);
                object recordsAffected = null;
                IDalSave dalSave = new DalSave(dbInfo);
                dalSave.SaveData(inputData, ref recordsAffected);
            }
        }

        /// <summary>
        /// Undoes the reversed XOR scheme used for passwords in the audit INI file: reverse the
        /// text, XOR each character code with a constant, keep the low byte, and map that byte
        /// through the system's default ANSI code page to a character. On any exception the input
        /// is returned unchanged.
        /// </summary>
        private static string DecyptString(string inputString)
        {
            string output, reversedInput;
            int asc;
            try
            {
                output = "";
                reversedInput = "";
                // Reversal first, so the last stored character is decoded first; for example "abc"
                // is processed as "cba".
                foreach (char c in inputString.Reverse())
                {
                    reversedInput = reversedInput + c;
                }

                for (int intCounter = 0; intCounter < reversedInput.Length; intCounter++)
                {
                    asc = Convert.ToInt32(reversedInput[intCounter]);
                    // The (byte) cast below keeps only the low eight bits of the XOR result.
                    asc = asc ^ 9000;
                    byte[] xoredByte = new byte[] { (byte)asc };
                    // Encoding.Convert maps the byte from the default ANSI code page to UTF-16,
                    // and bytes[0] is the low byte of the resulting code unit, so characters above
                    // U+00FF lose their high byte.
                    byte[] bytes = System.Text.Encoding.Convert(System.Text.Encoding.Default,
                        System.Text.Encoding.Unicode,
                        xoredByte);
                    output = output + Convert.ToChar(bytes[0]);
                }
                return output;
            }
            catch
            {
                // A failure, such as an empty conversion result, returns the still-encoded text to
                // the caller.
                return inputString;
            }
        }

        /// <summary>
        /// Looks up the [server] section of the audit INI file, matched without regard to case, and
        /// builds an XML-style settings string from its AUDIT_ keys. The found flag is not cleared
        /// by a later header, so keys are read from the matching section onwards until the first
        /// AUDIT_HostType line ends the loop.
        /// </summary>
        private static bool ReadFileServerInfo(string INIFilePath, string strFileServer, ref string ConnectionString)
        {
            string ServerName = string.Empty;
            string DbName = string.Empty;
            string UserName = string.Empty;
            string Password = string.Empty;
            string Authentication = string.Empty;
            string HostType = string.Empty;
            if (File.Exists(INIFilePath))
            {
                bool blnServerFound = false;
                string[] options = File.ReadAllLines(INIFilePath);
                foreach (string i in options)
                {
                    if (i.StartsWith("[") && i.EndsWith("]"))
                    {
                        // Strips the square brackets, so "[FS01]" gives "FS01".
                        string serverName = i.Substring(1, i.Length - 2);
                        if (serverName.Equals(strFileServer, StringComparison.OrdinalIgnoreCase))
                        {
                            blnServerFound = true;
                        }
                    }
                    if (blnServerFound && !i.StartsWith("["))
                    {
                        if (i.StartsWith("AUDIT_ServerName"))
                        {
                            // Each offset is the key length plus one separator character;
                            // AUDIT_ServerName has 16 characters, so "AUDIT_ServerName=SQL1"
                            // yields "SQL1". A line holding only the key makes Substring throw to
                            // the caller.
                            int iStrStart = i.IndexOf("AUDIT_ServerName") + 17;
                            ServerName = i.Substring(iStrStart, i.Length - (iStrStart));
                        }
                        if (i.StartsWith("AUDIT_DbName"))
                        {
                            // AUDIT_DbName has 12 characters, hence 13.
                            int iStrStart = i.IndexOf("AUDIT_DbName") + 13;
                            DbName = i.Substring(iStrStart, i.Length - iStrStart);
                        }
                        if (i.StartsWith("AUDIT_UserName"))
                        {
                            // AUDIT_UserName has 14 characters, hence 15.
                            int iStrStart = i.IndexOf("AUDIT_UserName") + 15;
                            UserName = i.Substring(iStrStart, i.Length - iStrStart);
                        }
                        if (i.StartsWith("AUDIT_Password"))
                        {
                            int iStrStart = i.IndexOf("AUDIT_Password") + 15;
                            // The password in the INI file uses the local reversed XOR scheme. It
                            // is re-encrypted with SysazoEncryption so it matches the other
                            // stored passwords.
                            Password = SysazoEncryption.EncryptString(DecyptString(i.Substring(iStrStart, i.Length - iStrStart)));
                        }
                        if (i.StartsWith("AUDIT_Authentication"))
                        {
                            // AUDIT_Authentication has 20 characters, hence 21.
                            int iStrStart = i.IndexOf("AUDIT_Authentication") + 21;
                            Authentication = i.Substring(iStrStart, i.Length - iStrStart);
                        }
                        if (i.StartsWith("AUDIT_HostType"))
                        {
                            // AUDIT_HostType has 14 characters, hence 15; this key is treated as
                            // the last one of interest and stops the scan.
                            int iStrStart = i.IndexOf("AUDIT_HostType") + 15;
                            HostType = i.Substring(iStrStart, i.Length - iStrStart);
                            break;
                        }
                    }

                }
                // Returns false when the section is missing or it lacks a server or database name;
                // ConnectionString is then left as the caller passed it.
                if (!blnServerFound)
                {
                    return false;
                }
                if (ServerName == string.Empty || DbName == string.Empty)
                {
                    return false;
                }
                // The result is a tag fragment such as
                // <ServerName>S</ServerName><DBName>D</DBName>..., not a SQL connection string,
                // with the password in its re-encrypted form.
                ConnectionString = "<ServerName>" + ServerName + "</ServerName>" + "<DBName>" + DbName +
                                    "</DBName>" + "<UserName>" + UserName + "</UserName>" + "<Password>" + Password +
                                    "</Password>" + "<Authentication>" + Authentication + "</Authentication>";
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each profile with on-the-fly classification on, finds audit database settings in the
        /// INI file by the first share folder's server, then by its DNS host name, then by each
        /// IPv4 address. When the result differs from the stored string, ignoring case, both
        /// checksums get a fresh random value and the profile is saved. A lookup that fails
        /// everywhere yields an empty string, so a previously stored string is cleared. Parse
        /// errors and a missing Profiles folder reach the caller.
        /// </summary>
        public void UpdateFileServerConnectionStringAndChecksum()
        {
            string profilespath = ddcPath + "\\Profiles";
            var profileFiles = Directory.EnumerateFiles(profilespath);
            foreach (string profileFilePath in profileFiles)
            {
                if (profileFilePath.Contains(".xml") || profileFilePath.Contains(".XML"))
                {
                    var profileObj = (Profile)XMLParser.ParseXML(profileFilePath, typeof(Profile));
                    var profileName = profileObj.Name;
                    string oldFSConnectionString = profileObj.FileServerConnectionString;
                    int oldfscheecksum = profileObj.FileServerDBInfoChecksum;
                    if (profileObj.OnTheFlyClassification == 1)
                    {
                        string parentFolderPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                        string iniconnectionsettings = parentFolderPath + @"\FSA\SysazoFSASettings\SysazoFSAAuditDBInfo.ini";
                        string newFSConnectionString = string.Empty;
                        // FirstOrDefault on an empty share-folder list returns null and the
                        // property access throws out of the method.
                        var reqServerName = profileObj.Dataset.Sharefolders.FirstOrDefault().Server;

                        if (!ReadFileServerInfo(iniconnectionsettings, reqServerName, ref newFSConnectionString))
                        {
                            // If the File Server Info is not found using the provided hostname or IP address
                            // then find the complete hostname from IP address and try to retrieve the File Server info

                            try
                            {
                                // DNS failures are swallowed, leaving newFSConnectionString empty.
                                var hostDetails = Dns.GetHostEntry(reqServerName);
                                var fullHostName = hostDetails.HostName.ToString();
                                if (!ReadFileServerInfo(iniconnectionsettings, fullHostName, ref newFSConnectionString))
                                {
                                    //Also try resolving the IP address, since the File
                                    //Server may have been added to the auditing list using IP address

                                    foreach (IPAddress ip in hostDetails.AddressList)
                                    {
                                        //Try finding File Server Info only for the IPV4 address
                                        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                        {
                                            var currIpAddress = ip.ToString();
                                            if (ReadFileServerInfo(iniconnectionsettings, currIpAddress, ref newFSConnectionString))
                                                break;
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            { }
                        }
                        if (!newFSConnectionString.Equals(oldFSConnectionString, StringComparison.OrdinalIgnoreCase))
                        {
                            profileObj.FileServerConnectionString = newFSConnectionString;
                            System.Random rnd = new System.Random();
                            int newRandom;
                            do
                            {
                                // Redraws until the value differs from the old database checksum,
                                // so readers comparing checksums always see a change.
                                newRandom = rnd.Next();
                            } while (newRandom == oldfscheecksum);
                            profileObj.FileServerDBInfoChecksum = newRandom;
                            // Here the general checksum receives the same random value, whereas
                            // UpdateUserCount sets it from the clock.
                            profileObj.Checksum = newRandom;
                            XMLGenerator.SaveXML(profileFilePath, profileObj, typeof(Profile));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first decrypted licence line for a component: "DDC" maps to lines starting
        /// "Data Discovery and Classification", the other two names to lines starting with the name
        /// itself. An unknown component returns an empty string, and a component with no line
        /// returns null from List.Find, which makes the Regex.Split in GetIfExpired throw and that
        /// method report expiry.
        /// </summary>
        string GetLicdata(string component, List<string> pLicdata)
        {
            string strLicinfo1 = "";
            try
            {
                if (component == "DDC")
                {
                    strLicinfo1 = pLicdata.Find(x => x.StartsWith("Data Discovery and Classification"));
                }
                else if (component == "DDC Exchange")
                {
                    strLicinfo1 = pLicdata.Find(x => x.StartsWith("DDC Exchange"));
                }
                else if (component == "DDC SharePoint")
                {
                    strLicinfo1 = pLicdata.Find(x => x.StartsWith("DDC SharePoint"));
                }
            }
            catch { }
            return strLicinfo1;
        }

       

        /// <summary>
        /// Decrypt the reversed hex string by XOR-ing each byte with a constant number.
        /// </summary>
        /// <param name="input">The string to be decrypted.</param>
        /// <returns>The decrypted string.</returns>
        public static string TempDecryptString(string input)
        {
            // Reverses the whole text before pairing, so the last two stored characters form the
            // first byte.
            input = new string(input.Reverse().ToArray());
            string output = "";
            while (input.Length > 0)
            {
                // Consumes two characters per step; an odd length leaves one final single
                // character, e.g. "1A2B3" is read as "1A", "2B", "3".
                string hexPair = input.Length > 1 ? input.Substring(0, 2) : input;
                input = input.Length > 2 ? input.Substring(2) : "";
                // Each pair must be hexadecimal; anything else throws FormatException to the
                // caller, as there is no catch here.
                byte encodedByte = Convert.ToByte(hexPair, 16);
                int decodedValue = encodedByte;
                decodedValue ^= 9000;
                // Only the low eight bits of the XOR result are kept and turned into a character.
                byte decodedByte = (byte)decodedValue;
                output += (char)decodedByte;
            }
            return output;
        }

        /// <summary>
        /// Returns true when the component must be treated as expired and false when work may
        /// continue, filling licenseError with the reason. Licence lines are split on
        /// &lt;#LEPBRK#&gt;: field 1 "false" means unlicensed, field 2 splits on &lt;#LICBRK#&gt;
        /// into licensed user count, licence type and date. Trial and Subscription fail once their
        /// date passes, Subscription after a 15-day grace; Subscription and Perpetual then compare
        /// the licensed count with the OuInfo.dat total, allowing 15 days over the limit from a
        /// timestamp kept in the registry. Any exception gives true.
        /// </summary>
        public bool GetIfExpired(ref string licenseError, string strComponentName,string FilePath="")
        {
            bool flag = true;
            try
            {
                
                // No licence file means nothing is enforced and the component counts as not
                // expired.
                if (!File.Exists(LicenseFolderPath))
                {
                    
                    return false;
                }

                string updatedLicFilePath = LicenseFolderPath.Replace("SysazoLicense.lnc", "");
                FilePath = updatedLicFilePath + "AllCompLnc.dat";
                string selectedFilePath = updatedLicFilePath + "DDCAllCompLnc.dat";
                // The working copy is taken from AllCompLnc.dat only when none exists yet;
                // UpdateUserCount deletes it later so a fresh copy is taken next time. If neither
                // file exists, the read below throws and the result is true.
                if (File.Exists(FilePath) && !File.Exists(selectedFilePath))
                    File.Copy(FilePath, selectedFilePath);

                List<string> data = new List<string>();
                List<string> strDataFind = File.ReadAllLines(selectedFilePath, Encoding.Unicode).ToList();
                for (int i = 0; i < strDataFind.Count(); i++)
                {
                    // Every line is decrypted before the component's line is searched for.
                    data.Add(SysazoEncryption.DecryptString(strDataFind[i]));
                
                }
                var ouInfoFilePath = ddcPath + "\\OuInfo.dat";
                long count = 0;
                if (File.Exists(ouInfoFilePath))
                {
                        foreach (string s in File.ReadAllLines(ouInfoFilePath))
                        {
                            // Sums the directory user counts from OuInfo.dat; the same total is
                            // compared against the licence for every component, including Exchange
                            // and SharePoint. A malformed line throws and yields true.
                            count = count + long.Parse(SysazoEncryption.DecryptString(s.Split(new char[] { '<' })[1].TrimEnd(new char[] { '>' })));
                        }

                }

                    string strLicinfo1 = GetLicdata(strComponentName, data);
                    // Licdata1[1] and Licdata1[2] must exist; a line with fewer fields throws and
                    // the component counts as expired.
                    var Licdata1 = Regex.Split(strLicinfo1, "<#LEPBRK#>").ToList();
                    var firstSplitedData1 = Regex.Split(Licdata1[2], "<#LICBRK#>").ToList();
                    if (Licdata1[1].Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        licenseError = "No license found. Please contact sales@vendor.example";
                        return flag;
                    }
                    // Any licence type other than the three handled keeps flag true and leaves
                    // licenseError unchanged.
                    switch (firstSplitedData1[1])
                    {
                        case "Trial":
                            DateTime TrialDate;
                            // A date that fails to parse stays at DateTime.MinValue, which lies in
                            // the past, so the trial reads as expired.
                            DateTime.TryParse(firstSplitedData1[2], out TrialDate);
                            var Temptime = DateTime.Now;
                            var Tempdifference = Temptime.Subtract(TrialDate);
                            // Any positive difference means the current moment is after the stored
                            // trial date and time.
                            if (Tempdifference.TotalHours > 0)
                            {
                                licenseError = "Trial has expired. Please contact sales@vendor.example";
                              
                                break;
                            }
                            flag = false;
                            licenseError = string.Empty;
                        
                            break;
                        case "Subscription":
                            var concurrentFlag = true;
                            DateTime subscriptionDate;
                            DateTime.TryParse(firstSplitedData1[2], out subscriptionDate);
                            var time = DateTime.Now;
                            var target = time.Subtract(subscriptionDate);

                            // Past the subscription date, up to 15 days of grace are allowed;
                            // after that concurrentFlag stops the user check and flag stays true.
                            if (target.TotalHours > 0)
                            {
                                {
                                    DateTime expiryDate = DateTime.Now;
                                    var difference = expiryDate.Subtract(subscriptionDate);
                                    if (difference.TotalDays > 15)
                                    {
                                        concurrentFlag = false;
                                        licenseError = "License has expired. Please contact sales@vendor.example";
                                    }
                                }
                            }
                            
                            if (concurrentFlag)
                            {
                                // A non-numeric licensed count throws and the catch returns true.
                                long count2 = long.Parse(firstSplitedData1[0]);
                                // Over the limit, e.g. 100 licensed and 120 counted: the first
                                // call stores the current time and allows work; later calls allow
                                // it until more than 15 days have passed since that stored time.
                                if (count2 < count)
                                {
                                    string strOneDayFromUICD = "";
                                    if (strComponentName == "DDC Exchange")
                                    {
                                        strOneDayFromUICD = ReadStatusFromRegistry("UCEDT_DDEX");
                                    }
                                    else if (strComponentName == "DDC SharePoint")
                                    {
                                        strOneDayFromUICD = ReadStatusFromRegistry("UCEDT_DDSP");
                                    }
                                    else if (strComponentName == "DDC")
                                    {
                                        strOneDayFromUICD = ReadStatusFromRegistry("UCEDT_DDC");
                                    }

                                    // An empty result means either no value in the registry or one
                                    // cleared when the count was last within the limit.
                                    if (strOneDayFromUICD == "")
                                    {
                                        if (strComponentName == "DDC Exchange")
                                        {
                                            // The stored stamp is year, month and day run together
                                            // followed by hours, minutes and seconds, then
                                            // encrypted.
                                            string strDateOneDayAgo = String.Format("{0}{1}{2} {3}:{4}:{5}", DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), DateTime.Now.Hour.ToString("00"), DateTime.Now.Minute.ToString("00"), DateTime.Now.Second.ToString("00"));
                                            WriteStatusintoRegistry("UCEDT_DDEX", SysazoEncryption.EncryptString(strDateOneDayAgo));
                                        }
                                        else if (strComponentName == "DDC SharePoint")
                                        {
                                            string strDateOneDayAgo = String.Format("{0}{1}{2} {3}:{4}:{5}", DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), DateTime.Now.Hour.ToString("00"), DateTime.Now.Minute.ToString("00"), DateTime.Now.Second.ToString("00"));
                                            WriteStatusintoRegistry("UCEDT_DDSP", SysazoEncryption.EncryptString(strDateOneDayAgo));
                                        }
                                        else if (strComponentName == "DDC")
                                        {
                                            string strDateOneDayAgo = String.Format("{0}{1}{2} {3}:{4}:{5}", DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), DateTime.Now.Hour.ToString("00"), DateTime.Now.Minute.ToString("00"), DateTime.Now.Second.ToString("00"));
                                            WriteStatusintoRegistry("UCEDT_DDC", SysazoEncryption.EncryptString(strDateOneDayAgo));
                                        }
                                        flag = false;
                                        licenseError = string.Empty;
                                    }
                                    else
                                    {
                                        strOneDayFromUICD = SysazoEncryption.DecryptString(strOneDayFromUICD);

                                        DateTime dtOneDayAgo;
                                        // If the stamp fails to parse it stays at MinValue, so the
                                        // elapsed time exceeds 15 days and the component is
                                        // reported over its limit.
                                        DateTime.TryParse(strOneDayFromUICD, out dtOneDayAgo);
                                        var time1 = DateTime.Now;
                                        var target1 = time1.Subtract(dtOneDayAgo);

                                        if (target1.TotalDays <= 15)
                                        {
                                            flag = false;
                                            licenseError = string.Empty;
                                        }
                                        else
                                        {
                                            licenseError = "Number of enabled users has exceeded the number of licensed users. Please contact sales@vendor.example";
                                        }
                                    }
                                }
                                else
                                {
                                    // Back within the limit, the stored stamp is cleared so a
                                    // later overage starts a new 15-day period.
                                    if (strComponentName == "DDC Exchange")
                                    {
                                        WriteStatusintoRegistry("UCEDT_DDEX", "");
                                    }
                                    else if (strComponentName == "DDC SharePoint")
                                    {
                                        WriteStatusintoRegistry("UCEDT_DDSP", "");
                                    }
                                    else if (strComponentName == "DDC")
                                    {
                                        WriteStatusintoRegistry("UCEDT_DDC", "");
                                    }
                                    flag = false;
                                    licenseError = string.Empty;

                                }
                            }
                            break;
                        // Perpetual licences never expire by date; only the same user-count rule
                        // with its 15-day allowance applies.
                        case "Perpetual":
                            
                                long count3 = long.Parse(firstSplitedData1[0]);
                                if (count3 < count)
                                {
                                    string strOneDayFromUICD = "";
                                    if (strComponentName == "DDC Exchange")
                                    {
                                        strOneDayFromUICD = ReadStatusFromRegistry("UCEDT_DDEX");
                                    }
                                    else if (strComponentName == "DDC SharePoint")
                                    {
                                        strOneDayFromUICD = ReadStatusFromRegistry("UCEDT_DDSP");
                                    }
                                    else if (strComponentName == "DDC")
                                    {
                                        strOneDayFromUICD = ReadStatusFromRegistry("UCEDT_DDC");
                                    }
                                    if (strOneDayFromUICD == "")
                                    {
                                        if (strComponentName == "DDC Exchange")
                                        {
                                            string strDateOneDayAgo = String.Format("{0}{1}{2} {3}:{4}:{5}", DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), DateTime.Now.Hour.ToString("00"), DateTime.Now.Minute.ToString("00"), DateTime.Now.Second.ToString("00"));
                                            WriteStatusintoRegistry("UCEDT_DDEX", SysazoEncryption.EncryptString(strDateOneDayAgo));
                                        }
                                        else if (strComponentName == "DDC SharePoint")
                                        {
                                            string strDateOneDayAgo = String.Format("{0}{1}{2} {3}:{4}:{5}", DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), DateTime.Now.Hour.ToString("00"), DateTime.Now.Minute.ToString("00"), DateTime.Now.Second.ToString("00"));
                                            WriteStatusintoRegistry("UCEDT_DDSP", SysazoEncryption.EncryptString(strDateOneDayAgo));
                                        }
                                        else if (strComponentName == "DDC")
                                        {
                                            string strDateOneDayAgo = String.Format("{0}{1}{2} {3}:{4}:{5}", DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), DateTime.Now.Hour.ToString("00"), DateTime.Now.Minute.ToString("00"), DateTime.Now.Second.ToString("00"));
                                            WriteStatusintoRegistry("UCEDT_DDC", SysazoEncryption.EncryptString(strDateOneDayAgo));
                                        }
                                        flag = false;
                                        licenseError = string.Empty;
                                    }
                                    else
                                    {
                                        strOneDayFromUICD = SysazoEncryption.DecryptString(strOneDayFromUICD);
                                        DateTime dtOneDayAgo;
                                        DateTime.TryParse(strOneDayFromUICD, out dtOneDayAgo);
                                        var time1 = DateTime.Now;
                                        var target1 = time1.Subtract(dtOneDayAgo);
                                        if (target1.TotalDays <= 15)
                                        {
                                            flag = false;
                                            licenseError = string.Empty;
                                        }
                                        else
                                        {
                                            licenseError = "Number of enabled users has exceeded the number of licensed users. Please contact sales@vendor.example";
                                        }
                                    }
                                }
                                else
                                {
                                    if (strComponentName == "DDC Exchange")
                                    {
                                        WriteStatusintoRegistry("UCEDT_DDEX", "");
                                    }
                                    else if (strComponentName == "DDC SharePoint")
                                    {
                                        WriteStatusintoRegistry("UCEDT_DDSP", "");
                                    }
                                    else if (strComponentName == "DDC")
                                    {
                                        WriteStatusintoRegistry("UCEDT_DDC", "");
                                    }
                                    flag = false;
                                    licenseError = string.Empty;

                                }
                            
                            break;
                    }
                
            }
            catch (Exception)
            {
            }
            return flag;
        }
        /// <summary>
        /// A call with two arguments binds to this overload, because C# prefers a candidate that
        /// needs no omitted optional parameters; it forwards with an empty path.
        /// </summary>
        public bool GetIfExpired(ref string licenseError, string strComponentName)
        {
            bool flag = true;
            try
            {
               return GetIfExpired(ref licenseError, strComponentName, "");              
            }
            catch (Exception)
            {
            }
            return flag;
        }

        /// <summary>
        /// Stores a string value under SysazoAuditor Suite\SysazoAuditor Suite\UCEDT in HKLM, below
        /// Wow6432Node on a 64-bit system and directly under Software otherwise. Each level is
        /// created if missing before it is opened writable. The result is always true; failures
        /// such as missing write access are swallowed.
        /// </summary>
        public bool WriteStatusintoRegistry(string strKeyName, string strKeyValue)
        {
            try
            {

                if (Environment.Is64BitOperatingSystem == true)
                {
                    RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", true);


                    Key.CreateSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("SysazoAuditor Suite", true);
                    Key.CreateSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("SysazoAuditor Suite", true);

                    Key.CreateSubKey("UCEDT");
                    Key = Key.OpenSubKey("UCEDT", true);

                    Key.SetValue(strKeyName, strKeyValue);
                }
                else
                {
                    RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"Software", true);


                    Key.CreateSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("SysazoAuditor Suite", true);
                    Key.CreateSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("SysazoAuditor Suite", true);

                    Key.CreateSubKey("UCEDT");
                    Key = Key.OpenSubKey("UCEDT", true);

                    Key.SetValue(strKeyName, strKeyValue);
                }

            }
            catch (Exception)
            {

            }
            return true;
        }
        /// <summary>
        /// Reads a value from the same UCEDT key that WriteStatusintoRegistry writes. A missing key
        /// or value throws inside and is caught, so the caller gets an empty string, the same as a
        /// cleared value.
        /// </summary>
        public string ReadStatusFromRegistry(string strKeyName)
        {
            string strTemp = "";
            try
            {

                if (Environment.Is64BitOperatingSystem == true)
                {
                    RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", true);

                    Key = Key.OpenSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("SysazoAuditor Suite");

                    Key = Key.OpenSubKey("UCEDT");
                    strTemp = Key.GetValue(strKeyName).ToString();
                }
                else
                {
                    RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"Software", true);
                    Key = Key.OpenSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("UCEDT");
                    strTemp = Key.GetValue(strKeyName).ToString();
                }

            }
            catch (Exception)
            {

            }
            return strTemp;
        }

        /// <summary>
        /// Returns true when support counts as expired. A trusted value is read from LCILPEL.txt,
        /// namely the last decrypted line after a line containing "CILPEL", and compared with the
        /// value stored in MSCilpel.txt. Support expires when the date from licenseAccessor has
        /// passed or either value is missing or zero; when no MSCilpel.txt exists yet and support
        /// is still valid, the trusted value is written there through a Temp folder.
        /// </summary>
        public bool GetIfSupportExpired(CommonLicenseMgrCs.LicenseAccessor licenseAccessor)
        {
            bool bSupportExp = false;
            string SrcFile = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string srcMSCilpelFile = SrcFile + "\\LCILPEL.txt";

            var dTrustedTime = 0.0;
            var strRepDate = "";
            if (File.Exists(srcMSCilpelFile))
            {
                bool flagEntryFound = false;
                foreach (string sLine in File.ReadAllLines(srcMSCilpelFile, Encoding.Unicode))
                {
                    // Every line after the marker line is decrypted in turn, so the last one wins.
                    if (sLine.Contains("CILPEL"))
                    {
                        flagEntryFound = true;
                    }
                    else
                    {
                        if (flagEntryFound)
                        {
                            var val = sLine.Trim(new char[] { '\r', '\n', ' ' });
                            strRepDate = SysazoEncryption.DecryptString(sLine);
                            // A failed parse sets 0, which the checks below treat as a missing
                            // value; a parsed NaN or infinity is reset to 0 as well.
                            double.TryParse(strRepDate, out dTrustedTime);
                            if (double.IsNaN(dTrustedTime) || double.IsInfinity(dTrustedTime))
                            {
                                dTrustedTime = 0;
                            }
                        }
                    }
                }
            }
            string destMSCilpelFile = SrcFile + "\\MSCilpel.txt";

            var dCurTime = 0.0;
            String sCurDate = "";
            {
                if (File.Exists(destMSCilpelFile))
                {
                    string[] File1Data = File.ReadAllLines(destMSCilpelFile, Encoding.Unicode);
                    // Only the first line of MSCilpel.txt is used: a valid number stops the loop,
                    // anything else sets 0 and stops it too.
                    foreach (string line in File1Data)
                    {
                        var val = line.Trim(new char[] { '\r', '\n', ' ' });
                        sCurDate = SysazoEncryption.DecryptString(line);
                        double.TryParse(sCurDate, out dCurTime);
                        if (!double.IsNaN(dCurTime) && !double.IsInfinity(dCurTime))
                            break;
                        dCurTime = 0;
                        break;
                    }

                }

                // First-time path: no stored value exists yet.
                if (!File.Exists(destMSCilpelFile))
                {
                    
                    string strDate = licenseAccessor.SupportExpiry();
                    DateTime dtDate;
                    // A date that fails to parse stays at MinValue, so support reads as expired.
                    DateTime.TryParse(strDate, out dtDate);

                    var tempTime = DateTime.Now;
                    var target = tempTime.Subtract(dtDate);
                    if (target.TotalHours > 0)
                    {
                        bSupportExp = true;

                    }
                    else if (dTrustedTime == 0)
                    {
                        bSupportExp = true;

                    }
                    else
                    {
                        // The trusted value is re-encrypted and written to Temp first, then copied
                        // into place without overwriting and the temporary file removed; on
                        // failure the temporary file is deleted and the result is unaffected.
                        string sToWrite = SysazoEncryption.EncryptString(strRepDate);

                        var path = SrcFile + "\\Temp";
                        if (!System.IO.Directory.Exists(path))
                        {
                            System.IO.Directory.CreateDirectory(path);
                        }
                        try
                        {
                            var src = SrcFile + "\\Temp\\MSCilpel.txt";
                            var dest = SrcFile + "\\MSCilpel.txt";
                            System.IO.File.WriteAllText(src, sToWrite, Encoding.Unicode);
                            System.IO.File.Copy(src, dest, false);
                            System.IO.File.Delete(src);
                        }
                        catch
                        {
                            if (System.IO.File.Exists(SrcFile + "\\Temp\\MSCilpel.txt"))
                            {
                                System.IO.File.Delete(SrcFile + "\\Temp\\MSCilpel.txt");
                            }
                        }
                    }
                }
                else if (dCurTime == 0)
                {
                    bSupportExp = true;
                }
                else if (dTrustedTime == 0)
                {
                    bSupportExp = true;
                }
                else if (dTrustedTime > dCurTime)
                {
                   
                    string strDate = licenseAccessor.SupportExpiry();
                    DateTime dtDate;
                    DateTime.TryParse(strDate, out dtDate);
                    // Support date already passed: expired, and nothing is written.
                    if ((DateTime.Now.Subtract(dtDate)).TotalHours > 0)
                    {
                        bSupportExp = true;
                    }
                    else
                    {
                        string sToWrite = SysazoEncryption.EncryptString(strRepDate);

                        var path = SrcFile + "\\Temp";
                        if (!System.IO.Directory.Exists(path))
                        {
                            System.IO.Directory.CreateDirectory(path);
                        }
                        try
                        {
                            var src = SrcFile + "\\Temp\\MSCilpel.txt";
                            var dest = SrcFile + "\\MSCilpel.txt";
                            System.IO.File.WriteAllText(src, sToWrite, Encoding.Unicode);
                            System.IO.File.Copy(src, dest, false);
                            System.IO.File.Delete(src);
                        }
                        catch
                        {
                            if (System.IO.File.Exists(SrcFile + "\\Temp\\MSCilpel.txt"))
                            {
                                System.IO.File.Delete(SrcFile + "\\Temp\\MSCilpel.txt");
                            }
                        }
                    }
                }
                return bSupportExp;
            }
        }

        /// <summary>
        /// Static form of ReadStatusFromRegistry that reads from any subkey under SysazoAuditor
        /// Suite\SysazoAuditor Suite; a missing key or value gives an empty string.
        /// </summary>
        public static string ReadStatusFromRegistry(string strKeyName, string strSubKeyName)
        {
            string strTemp = "";
            try
            {

                if (Environment.Is64BitOperatingSystem == true)
                {
                    RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", true);

                    Key = Key.OpenSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("SysazoAuditor Suite");

                    Key = Key.OpenSubKey(strSubKeyName);
                    strTemp = Key.GetValue(strKeyName).ToString();
                }
                else
                {
                    RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"Software", true);
                    Key = Key.OpenSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey("SysazoAuditor Suite");
                    Key = Key.OpenSubKey(strSubKeyName);
                    strTemp = Key.GetValue(strKeyName).ToString();
                }

            }
            catch (Exception)
            {

            }
            return strTemp;
        }
        /// <summary>
        /// Turns five registry status pairs under the LCILPEL subkey into encrypted status files in
        /// the DDCModule folder. For each product a decrypted _Stat value of exactly "FALSE"
        /// becomes "TRUE&lt;#LICBRK#&gt;NoError"; any other value, including a missing one, becomes
        /// "FALSE&lt;#LICBRK#&gt;" followed by the decrypted _Err value. Write failures are
        /// ignored, so an older file stays in place.
        /// </summary>
        public void UpdateLicensingStatus()
        {
            
            
            string temp = "";
            bool flag1 = true;
            string licenseError = "NoError";
            // Data Discovery and Classification status goes to LicensingInfo.txt.
            temp = ReadStatusFromRegistry("Data Discovery and Classification_Stat", "LCILPEL");
            if (temp != "")
                temp = SysazoEncryption.DecryptString(temp);

            // The sense is inverted between the registry and the file: "FALSE" here means no
            // problem and is written out as TRUE.
            if (temp != "FALSE")
            {
                flag1 = false;
                licenseError = ReadStatusFromRegistry("Data Discovery and Classification_Err", "LCILPEL");
                licenseError = SysazoEncryption.DecryptString(licenseError);
            }
            else
            {
                flag1 = true;
            }
            string stringToWrite = "";
            // The message part is fixed to NoError in the allowed case, so the _Err value is read
            // only when there is a problem.
            if (flag1)
            {
                stringToWrite = "TRUE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + "NoError";
            }
            else
            {
                stringToWrite = "FALSE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + licenseError;

            }
            // The whole status string is encrypted and written as UTF-16.
            stringToWrite = SysazoEncryption.EncryptString(stringToWrite);
            string licensingInfo = ddcPath + "\\LicensingInfo.txt";
            try
            {
                File.WriteAllText(licensingInfo, stringToWrite, System.Text.Encoding.Unicode);
            }
            catch
            {

            }
            temp = "";
            flag1 = true;
            licenseError = "NoError";
            // DDC Exchange status goes to ExchangeLicensingInfo.txt using the same rule.
            temp = ReadStatusFromRegistry("DDC Exchange_Stat", "LCILPEL");
            if (temp != "")
                temp = SysazoEncryption.DecryptString(temp);
            if (temp != "FALSE")
            {
                flag1 = false;
                licenseError = ReadStatusFromRegistry("DDC Exchange_Err", "LCILPEL");
                licenseError = SysazoEncryption.DecryptString(licenseError);
            }
            else
            {
                flag1 = true;
            }
            stringToWrite = "";
            if (flag1)
            {
                stringToWrite = "TRUE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + "NoError";
            }
            else
            {
                stringToWrite = "FALSE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + licenseError;

            }
            stringToWrite = SysazoEncryption.EncryptString(stringToWrite);
            licensingInfo = ddcPath + "\\ExchangeLicensingInfo.txt";
            try
            {
                File.WriteAllText(licensingInfo, stringToWrite, System.Text.Encoding.Unicode);
            }
            catch
            {

            }
            temp = "";
            flag1 = true;
            licenseError = "NoError";
            // DDC SharePoint status goes to SharePointLicensingInfo.txt using the same rule.
            temp = ReadStatusFromRegistry("DDC SharePoint_Stat", "LCILPEL");
            if (temp != "")
                temp = SysazoEncryption.DecryptString(temp);
            if (temp != "FALSE")
            {
                flag1 = false;
                licenseError = ReadStatusFromRegistry("DDC SharePoint_Err", "LCILPEL");
                licenseError = SysazoEncryption.DecryptString(licenseError);
            }
            else
            {
                flag1 = true;
            }
            stringToWrite = "";
            if (flag1)
            {
                stringToWrite = "TRUE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + "NoError";
            }
            else
            {
                stringToWrite = "FALSE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + licenseError;

            }
            stringToWrite = SysazoEncryption.EncryptString(stringToWrite);
            licensingInfo = ddcPath + "\\SharePointLicensingInfo.txt";
            try
            {
                File.WriteAllText(licensingInfo, stringToWrite, System.Text.Encoding.Unicode);
            }
            catch
            {

            }
            temp = "";
            flag1 = true;
            licenseError = "NoError";
            // DDC OneDrive status goes to OneDriveLicensingInfo.txt using the same rule.
            temp = ReadStatusFromRegistry("DDC OneDrive_Stat", "LCILPEL");
            if (temp != "")
                temp = SysazoEncryption.DecryptString(temp);
            if (temp != "FALSE")
            {
                flag1 = false;
                licenseError = ReadStatusFromRegistry("DDC OneDrive_Err", "LCILPEL");
                licenseError = SysazoEncryption.DecryptString(licenseError);
            }
            else
            {
                flag1 = true;
            }
            stringToWrite = "";
            if (flag1)
            {
                stringToWrite = "TRUE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + "NoError";
            }
            else
            {
                stringToWrite = "FALSE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + licenseError;

            }
            stringToWrite = SysazoEncryption.EncryptString(stringToWrite);
            licensingInfo = ddcPath + "\\OneDriveLicensingInfo.txt";
            try
            {
                File.WriteAllText(licensingInfo, stringToWrite, System.Text.Encoding.Unicode);
            }
            catch
            {

            }
            temp = "";
            flag1 = true;
            licenseError = "NoError";
            // DDC Dropbox status goes to DropboxLicensingInfo.txt using the same rule.
            temp = ReadStatusFromRegistry("DDC Dropbox_Stat", "LCILPEL");
            if (temp != "")
                temp = SysazoEncryption.DecryptString(temp);
            if (temp != "FALSE")
            {
                flag1 = false;
                licenseError = ReadStatusFromRegistry("DDC Dropbox_Err", "LCILPEL");
                licenseError = SysazoEncryption.DecryptString(licenseError);
            }
            else
            {
                flag1 = true;
            }
            stringToWrite = "";
            if (flag1)
            {
                stringToWrite = "TRUE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + "NoError";
            }
            else
            {
                stringToWrite = "FALSE";
                stringToWrite = stringToWrite + "<#LICBRK#>" + licenseError;

            }
            stringToWrite = SysazoEncryption.EncryptString(stringToWrite);
            licensingInfo = ddcPath + "\\DropboxLicensingInfo.txt";
            try
            {
                File.WriteAllText(licensingInfo, stringToWrite, System.Text.Encoding.Unicode);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Records the file version of this assembly, not of the entry executable, in the database
        /// after refreshing the database settings. FileVersion is null when the assembly has no
        /// version resource; every failure is swallowed.
        /// </summary>
        public void UpdateVersionInfo()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
                string version = fvi.FileVersion;

                ReadDBInfo();
                IDalSave dalSave = new DalSave(dbInfo);
                object recordsAffected = null;
                dalSave.SaveData(version, ref recordsAffected);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs only when ExportDBInfo.dat exists: that file, laid out like dbinfo.dat, names the
        /// source database and dbinfo.dat names the target. Both repositories are created, then
        /// nine tables are bulk-copied from source to target. The request file is deleted on every
        /// path, success or failure, so each request is attempted once; failures are logged to
        /// DbExportErrorLogs.
        /// </summary>
        public void ExportDataToNewDbOnRequest()
        {
            var ExportDbInfoFile = ddcPath + "\\ExportDBInfo.dat";
            try
            {
                DatabaseInfo dbInfoOld = null;
                string oldConnectionString = "";
                if (File.Exists(ExportDbInfoFile))
                {
                    var dbData = File.ReadAllLines(ExportDbInfoFile, Encoding.Unicode);
                    // Fewer than six lines leaves dbInfoOld null, which is logged below as a
                    // missing source.
                    if (dbData.Length > 5)
                    {
                        dbInfoOld = new DatabaseInfo();
                        dbInfoOld.ServerName = dbData[1];
                        dbInfoOld.WindowsAuthentication = true;
                        if (int.Parse(dbData[2]) == 0)
                        {
                            dbInfoOld.WindowsAuthentication = false;
                            dbInfoOld.UserName = dbData[3];
                            dbInfoOld.Password = SysazoEncryption.DecryptString(dbData[4]);
                        }
                        dbInfoOld.DatabaseName = dbData[5];
                        oldConnectionString = ConnectionStringBuilder.BuildWithDatabase(dbInfoOld);
                        IDalSave dalSave = new DalSave(dbInfoOld);
                        dalSave.CreateRepository();
                    }

                    if (dbInfoOld != null && oldConnectionString != "")
                    {
                        var fileName = ddcPath + "\\dbinfo.dat";
                        if (File.Exists(fileName))
                        {
                            DatabaseInfo dbInfoNew = null;
                            string connectionStringNew = "";
                            var dbDataNew = File.ReadAllLines(fileName, System.Text.Encoding.Unicode);
                            if (dbDataNew.Length > 5)
                            {
                                dbInfoNew = new DatabaseInfo();
                                dbInfoNew.ServerName = dbDataNew[1];
                                dbInfoNew.WindowsAuthentication = true;
                                if (int.Parse(dbDataNew[2]) == 0)
                                {
                                    dbInfoNew.WindowsAuthentication = false;
                                    dbInfoNew.UserName = dbDataNew[3];
                                    dbInfoNew.Password = SysazoEncryption.DecryptString(dbDataNew[4]);
                                }
                                dbInfoNew.DatabaseName = dbDataNew[5];
                                connectionStringNew = ConnectionStringBuilder.BuildWithDatabase(dbInfoNew);

                                IDalSave dalSave = new DalSave(dbInfoNew);
                                dalSave.CreateRepository();
                            }
                            if (dbInfoNew != null && connectionStringNew != "")
                            {
                                // The copy runs without a transaction, so a failure part-way
                                // leaves the tables already copied in the target; rows are
                                // appended to whatever the target tables already hold.
                                try
                                {
                                    using (SqlConnection oldDbConnection = new SqlConnection(oldConnectionString))
                                    using (SqlConnection newDbConnection = new SqlConnection(connectionStringNew))
                                    {
                                        oldDbConnection.Open();
                                        newDbConnection.Open();

                                        SqlCommand cmd;
                                        SqlDataReader data;
                                        SqlBulkCopy copier;

                                        cmd = new SqlCommand("SELECT * FROM tblFsrmStatus", oldDbConnection);
                                        // Each reader is closed before the next SELECT because a
                                        // connection without multiple active result sets allows
                                        // only one open reader.
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        // Timeout is in seconds per bulk operation and rows are
                                        // sent in batches of 1000.
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        // No column mappings are set, so SqlBulkCopy maps source
                                        // columns to target columns by position and both tables
                                        // need the same column order.
                                        copier.DestinationTableName = "tblFsrmStatus";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd = new SqlCommand("SELECT * FROM tblVersionInfo", oldDbConnection);
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        copier.DestinationTableName = "tblVersionInfo";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd = new SqlCommand("SELECT * FROM tblProfileInfo", oldDbConnection);
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        copier.DestinationTableName = "tblProfileInfo";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd = new SqlCommand("SELECT * FROM tblPatternInfo", oldDbConnection);
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        copier.DestinationTableName = "tblPatternInfo";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd = new SqlCommand("SELECT * FROM tblTagInfo", oldDbConnection);
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        copier.DestinationTableName = "tblTagInfo";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd = new SqlCommand("SELECT * FROM tblTemplateInfo", oldDbConnection);
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        copier.DestinationTableName = "tblTemplateInfo";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd = new SqlCommand("SELECT * FROM tblOneDriveSensitiveData", oldDbConnection);
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        copier.DestinationTableName = "tblOneDriveSensitiveData";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd = new SqlCommand("SELECT * FROM tblODErrorInfo", oldDbConnection);
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        copier.DestinationTableName = "tblODErrorInfo";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd = new SqlCommand("SELECT * FROM OneDriveServerDetails", oldDbConnection);
                                        data = cmd.ExecuteReader();
                                        copier = new SqlBulkCopy(newDbConnection);
                                        copier.BulkCopyTimeout = 2000;
                                        copier.BatchSize = 1000;
                                        copier.DestinationTableName = "OneDriveServerDetails";
                                        copier.WriteToServer(data);
                                        data.Close();

                                        cmd.Dispose();
                                        data.Dispose();
                                        copier.Close();

                                        newDbConnection.Close();
                                        oldDbConnection.Close();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An error during the copy is logged and the request file
                                    // removed, so the export is not retried automatically.
                                    string exceptionMessage = "Error in Exporting Classified data from Older Database to newer Database, Reason: Exception in Inner try block: " + ex.ToString();
                                    IErrorHandler exceptioneh = FileErrorHandler.GetErrorHandler(ddcPath + "\\DbExportErrorLogs");
                                    exceptioneh.HandleError(exceptionMessage);
                                    if (File.Exists(ExportDbInfoFile))
                                    {
                                        File.Delete(ExportDbInfoFile);
                                    }
                                }
                            }
                            else
                            {
                                string exceptionMessage = "Error in Exporting Classified data from Older Database to newer Database, Reason: Unable to build Connection string and Target database info Object.";
                                IErrorHandler exceptioneh = FileErrorHandler.GetErrorHandler(ddcPath + "\\DbExportErrorLogs");
                                exceptioneh.HandleError(exceptionMessage);
                                if (File.Exists(ExportDbInfoFile))
                                {
                                    File.Delete(ExportDbInfoFile);
                                }
                            }
                        }
                        else
                        {
                            string exceptionMessage = "Error in Exporting Classified data from Older Database to newer Database, Reason: Target dbinfo.dat file not found in DDC Path.";
                            IErrorHandler exceptioneh = FileErrorHandler.GetErrorHandler(ddcPath + "\\DbExportErrorLogs");
                            exceptioneh.HandleError(exceptionMessage);
                            if (File.Exists(ExportDbInfoFile))
                            {
                                File.Delete(ExportDbInfoFile);
                            }
                        }

                    }
                    else
                    {
                        string exceptionMessage = "Error in Exporting Classified data from Older Database to newer Database, Reason: Unable to build Connection string and Source database info Object.";
                        IErrorHandler exceptioneh = FileErrorHandler.GetErrorHandler(ddcPath + "\\DbExportErrorLogs");
                        exceptioneh.HandleError(exceptionMessage);
                        if (File.Exists(ExportDbInfoFile))
                        {
                            File.Delete(ExportDbInfoFile);
                        }
                    }
                }
                // Removes the request file after a successful export as well, ending this request.
                if (File.Exists(ExportDbInfoFile))
                {
                    File.Delete(ExportDbInfoFile);
                }
            }
            catch (Exception ex)
            {
                // Failures outside the copy, such as a non-numeric authentication flag in either
                // file, are logged the same way and the request file is removed.
                string outerExceptionMessage = "Error in Exporting Classified data from Older Database to newer Database, Reason: Exception in main try block: " + ex.ToString();
                IErrorHandler exceptioneh = FileErrorHandler.GetErrorHandler(ddcPath + "\\DbExportErrorLogs");
                exceptioneh.HandleError(outerExceptionMessage);
                if (File.Exists(ExportDbInfoFile))
                {
                    File.Delete(ExportDbInfoFile);
                }
            }
        }


    }
}
