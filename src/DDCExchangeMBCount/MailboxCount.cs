using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace DDCExchangeMBCount
{
    public class MailboxCount
    {
        // The characters an SMTP address can hold, letters in one case (resolution ignores case).
        const string SmtpAddressCharacters = "abcdefghijklmnopqrstuvwxyz0123456789.@-_+!#$%&'*/=?^`{|}~";

        /// <summary>
        /// Counts the mailboxes in the directory through EWS. Exchange Online is reached at its
        /// tenant region's address, or at the address that the exe's appSettings key
        /// ExchangeOnlineEwsUrl gives; an on-premise server at https://server/EWS/Exchange.asmx.
        /// A failure returns 0 and fills errormsg.
        /// </summary>
        public int StartMailboxCount(string user, string password, string serverOrTenantRegion, bool isOnline, ref string errormsg)
        {
            try
            {
                var service = new ExchangeService(ExchangeVersion.Exchange2013);
                service.Credentials = new WebCredentials(user, password);
                service.Url = new Uri(isOnline ? OnlineEwsUrl(serverOrTenantRegion) : "https://" + serverOrTenantRegion + "/EWS/Exchange.asmx");
                var mailboxes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AddMailboxes(service, "", mailboxes);
                return mailboxes.Count;
            }
            catch (Exception ex)
            {
                errormsg = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Adds the mailbox addresses that begin with prefix. An answer that the server cut short
        /// (it gives at most 100 resolutions) is completed from the longer prefixes.
        /// </summary>
        static void AddMailboxes(ExchangeService service, string prefix, HashSet<string> mailboxes)
        {
            var resolutions = service.ResolveName("SMTP:" + prefix, ResolveNameSearchLocation.DirectoryOnly, false);
            foreach (var resolution in resolutions.Where(r => r.Mailbox.MailboxType == MailboxType.Mailbox))
            {
                mailboxes.Add(resolution.Mailbox.Address);
            }
            if (!resolutions.IncludesAllResolutions)
            {
                foreach (var next in SmtpAddressCharacters)
                {
                    AddMailboxes(service, prefix + next, mailboxes);
                }
            }
        }

        static string OnlineEwsUrl(string tenantRegion)
        {
            var configured = ConfigurationManager.AppSettings["ExchangeOnlineEwsUrl"];
            if (!string.IsNullOrEmpty(configured))
            {
                return configured;
            }
            switch (tenantRegion)
            {
                case "China":
                    return "https://partner.outlook.cn/EWS/Exchange.asmx";
                case "Germany":
                    return "https://outlook.office.de/EWS/Exchange.asmx";
                case "USGovernment":
                    return "https://outlook.office365.us/EWS/Exchange.asmx";
                default:
                    return "https://outlook.office365.com/EWS/Exchange.asmx";
            }
        }
    }
}
