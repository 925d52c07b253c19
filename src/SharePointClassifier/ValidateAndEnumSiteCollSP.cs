using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace SharePointClassifier
{
    public class ValidateAndEnumSiteCollSP
    {
        /// <summary>
        /// Counts the site's users (principals of type user) through SharePoint's REST API.
        /// </summary>
        public int GetUserCount(string siteUrl, string user, string password)
        {
            var users = (ArrayList)GetJson(siteUrl.TrimEnd('/') + "/_api/web/siteusers", user, password)["value"];
            return users.Cast<Dictionary<string, object>>().Count(u => (int)u["PrincipalType"] == 1);
        }

        /// <summary>
        /// Gets a SharePoint REST resource with the given credentials, as JSON without metadata.
        /// </summary>
        public static Dictionary<string, object> GetJson(string url, string user, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = new NetworkCredential(user, password);
            request.Accept = "application/json;odata=nometadata";
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
        }
    }
}
