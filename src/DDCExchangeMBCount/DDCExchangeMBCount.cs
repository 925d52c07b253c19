/*
 * Defines an authentication helper with two Do_OAuth overloads that take mailbox, account,
 * authority, app id, redirect URL and server name, plus an empty directory helper.
 */
using Microsoft.Exchange.WebServices.Data;

namespace DDCExchangeMBCount
{
    public class AuthenticationHelper
    {
        /// <summary>
        /// Returns true without reading or changing any of its arguments, including the
        /// by-reference service.
        /// </summary>
        public bool Do_OAuth(ref ExchangeService oService, ref string MailboxBeingAccessed, ref string AccountAccessingMailbox, string sAuthority, string sAppId, string sRedirectURL, string sServername)
        {
            bool bIsValidSecondRecordPresent = false;

            bIsValidSecondRecordPresent = true;

            return bIsValidSecondRecordPresent;
        }

        public ExchangeCredentials Do_OAuth(ref string MailboxBeingAccessed, ref string AccountAccessingMailbox, string sAuthority, string sAppId, string sRedirectURL, string sServername)
        {
            ExchangeCredentials oReturnCredentials = null;

            // Callers of this overload receive null and must check it before using the
            // credentials.
            return oReturnCredentials;
        }
    }

    public class ActiveDirectoryHelper
    {
    }


}
