using System;
using System.Collections.Generic;
using SharePointClassifier;

namespace OneDriveClassifier
{
    public class ValidateAndEnumOneDriveUserAccounts
    {
        /// <summary>
        /// Counts the users that have a OneDrive personal site, through SharePoint's search REST
        /// API at the given address. The count also goes into strUserCount. Duplicate trimming (on by
        /// default) would drop personal sites whose content looks alike, so it is turned off.
        /// </summary>
        public int GetOneDriveUserCount(string url, string user, string password, ref string strUserCount)
        {
            var query = url.TrimEnd('/') + "/_api/search/query?querytext='contentclass:STS_Site%20AND%20WebTemplate:SPSPERS'&rowlimit=0&trimduplicates=false";
            var result = ValidateAndEnumSiteCollSP.GetJson(query, user, password);
            var relevant = (Dictionary<string, object>)((Dictionary<string, object>)result["PrimaryQueryResult"])["RelevantResults"];
            int count = Convert.ToInt32(relevant["TotalRows"]);
            strUserCount = count.ToString();
            return count;
        }
    }
}
