// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which NuGet does not
// serve. It holds only the members this project calls and speaks EWS's SOAP over HTTP.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013,
        Exchange2013_SP1
    }

    public enum ResolveNameSearchLocation
    {
        DirectoryOnly,
        DirectoryThenContacts,
        ContactsOnly,
        ContactsThenDirectory
    }

    public enum MailboxType
    {
        Unknown,
        OneOff,
        Mailbox,
        PublicFolder,
        PublicGroup,
        ContactGroup,
        Contact,
        GroupMailbox
    }

    public abstract class ExchangeCredentials
    {
        internal abstract ICredentials Credentials { get; }
    }

    public class WebCredentials : ExchangeCredentials
    {
        readonly NetworkCredential credential;

        public WebCredentials(string username, string password)
        {
            credential = new NetworkCredential(username, password);
        }

        internal override ICredentials Credentials { get { return credential; } }
    }

    public class EmailAddress
    {
        public string Name { get; internal set; }
        public string Address { get; internal set; }
        public MailboxType? MailboxType { get; internal set; }
    }

    public class NameResolution
    {
        public EmailAddress Mailbox { get; internal set; }
    }

    public class NameResolutionCollection : IEnumerable<NameResolution>
    {
        readonly List<NameResolution> items;

        internal NameResolutionCollection(List<NameResolution> items, bool includesAllResolutions)
        {
            this.items = items;
            IncludesAllResolutions = includesAllResolutions;
        }

        public int Count { get { return items.Count; } }

        /// <summary>False when the server cut the answer short (IncludesLastItemInRange="false").</summary>
        public bool IncludesAllResolutions { get; private set; }

        public IEnumerator<NameResolution> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message)
        {
        }
    }

    public class ExchangeService
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        readonly ExchangeVersion version;

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            version = requestedServerVersion;
        }

        public Uri Url { get; set; }

        public ExchangeCredentials Credentials { get; set; }

        /// <summary>
        /// Unlike the EWS Managed API, which rejects a null or blank name before sending, this stub
        /// sends any name to the server unchecked.
        /// </summary>
        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation searchScope, bool returnContactDetails)
        {
            var scope = new[] { "ActiveDirectory", "ActiveDirectoryContacts", "Contacts", "ContactsActiveDirectory" }[(int)searchScope];
            var request = new XElement(Messages + "ResolveNames",
                new XAttribute("ReturnFullContactData", returnContactDetails ? "true" : "false"),
                new XAttribute("SearchScope", scope),
                new XElement(Messages + "UnresolvedEntry", nameToResolve));
            var message = Call(request).Descendants(Messages + "ResolveNamesResponseMessage").First();
            var code = (string)message.Element(Messages + "ResponseCode");
            if ((string)message.Attribute("ResponseClass") == "Error")
            {
                if (code == "ErrorNameResolutionNoResults")
                {
                    return new NameResolutionCollection(new List<NameResolution>(), true);
                }
                // The message here is the response code, a colon and the server's text. In the EWS
                // Managed API the message is the server's text alone, and the code is in the
                // exception's ErrorCode property, which this stub lacks.
                throw new ServiceResponseException(code + ": " + (string)message.Element(Messages + "MessageText"));
            }
            // Each Resolution's own Mailbox (a Contact may hold more, e.g. its DirectReports). The wire
            // names PublicDL and PrivateDL are the API's PublicGroup and ContactGroup.
            var resolutions = message.Descendants(Types + "Resolution").Elements(Types + "Mailbox").Select(m => new NameResolution
            {
                Mailbox = new EmailAddress
                {
                    Name = (string)m.Element(Types + "Name"),
                    Address = (string)m.Element(Types + "EmailAddress"),
                    MailboxType = m.Element(Types + "MailboxType") == null ? (MailboxType?)null
                        : (MailboxType)Enum.Parse(typeof(MailboxType), ((string)m.Element(Types + "MailboxType")).Replace("PublicDL", "PublicGroup").Replace("PrivateDL", "ContactGroup"))
                }
            });
            var set = message.Element(Messages + "ResolutionSet");
            return new NameResolutionCollection(resolutions.ToList(), (string)set.Attribute("IncludesLastItemInRange") != "false");
        }

        XDocument Call(XElement body)
        {
            var envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "t", Types),
                new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", version.ToString()))),
                new XElement(Soap + "Body", body)));
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Credentials = Credentials == null ? null : Credentials.Credentials;
            var bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            // An HTTP error status surfaces as the WebException from GetResponse; the EWS Managed
            // API wraps such failures in a ServiceRequestException.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return XDocument.Parse(reader.ReadToEnd());
            }
        }
    }
}
