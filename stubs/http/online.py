#!/usr/bin/env python3
# Stand-in for Exchange Web Services (ResolveNames), SharePoint Online's REST API (a site's users)
# and its search REST API (OneDrive personal sites), over HTTP and HTTPS with Basic authentication.
"""Usage: online.py DATA.json HTTP_PORT [HTTPS_PORT CERT.pem KEY.pem]

DATA.json: {"accounts": {"user": "password", ...},
            "maxResolutions": entries a ResolveNames answer holds at most (100 when not given),
            "mailboxes": [["name", "smtp address", "MailboxType"], ...],
            "sites": {"/site/path": {"template": "STS" | "SPSPERS" | ..., "users": [["title", PrincipalType], ...]}}}
"""
import base64
import json
import re
import ssl
import sys
import threading
import urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
T = "http://schemas.microsoft.com/exchange/services/2006/types"
M = "http://schemas.microsoft.com/exchange/services/2006/messages"

with open(sys.argv[1], encoding="utf-8") as f:
    DATA = json.load(f)
MAX_RESOLUTIONS = DATA.get("maxResolutions", 100)  # a ResolutionSet holds at most this many entries


def resolve_names(body):
    """Answers a ResolveNames request from the directory's mailboxes."""
    request = ET.fromstring(body).find(".//{%s}ResolveNames" % M)
    entry = request.findtext("{%s}UnresolvedEntry" % M) or ""
    scope = request.get("SearchScope", "ActiveDirectoryContacts")
    found = []
    if scope != "Contacts":
        if entry.lower().startswith("smtp:"):
            prefix = entry[5:].lower()
            found = [m for m in DATA["mailboxes"] if m[1].lower().startswith(prefix)]
        else:
            found = [m for m in DATA["mailboxes"] if any(w.lower().startswith(entry.lower()) for w in m[0].split() + [m[1]])]
    if not found:
        head = '<m:ResolveNamesResponseMessage ResponseClass="Error"><m:MessageText>No results were found.</m:MessageText>' \
               '<m:ResponseCode>ErrorNameResolutionNoResults</m:ResponseCode><m:DescriptiveLinkKey>0</m:DescriptiveLinkKey>'
        return envelope(head + "</m:ResolveNamesResponseMessage>")
    shown = found[:MAX_RESOLUTIONS]
    if len(found) == 1:
        head = '<m:ResolveNamesResponseMessage ResponseClass="Success"><m:ResponseCode>NoError</m:ResponseCode>'
    else:
        head = '<m:ResolveNamesResponseMessage ResponseClass="Warning"><m:MessageText>Multiple results were found.</m:MessageText>' \
               '<m:ResponseCode>ErrorNameResolutionMultipleResults</m:ResponseCode><m:DescriptiveLinkKey>0</m:DescriptiveLinkKey>'
    items = "".join(
        "<t:Resolution><t:Mailbox><t:Name>%s</t:Name><t:EmailAddress>%s</t:EmailAddress><t:RoutingType>SMTP</t:RoutingType>"
        "<t:MailboxType>%s</t:MailboxType></t:Mailbox><t:Contact><t:DisplayName>%s</t:DisplayName></t:Contact></t:Resolution>"
        % (escape(m[0]), escape(m[1]), m[2], escape(m[0])) for m in shown)
    rset = '<m:ResolutionSet TotalItemsInView="%d" IncludesLastItemInRange="%s">' % (len(shown), str(len(shown) == len(found)).lower())
    return envelope(head + rset + items + "</m:ResolutionSet></m:ResolveNamesResponseMessage>")


def envelope(message):
    return ('<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="%s"><s:Body>'
            '<m:ResolveNamesResponse xmlns:m="%s" xmlns:t="%s"><m:ResponseMessages>%s</m:ResponseMessages>'
            '</m:ResolveNamesResponse></s:Body></s:Envelope>' % (SOAP, M, T, message))


def site_users(site):
    users = DATA["sites"][site]["users"]
    return {"value": [{"Id": i + 1, "Title": u[0], "LoginName": "i:0#.f|membership|" + u[0], "PrincipalType": u[1]}
                      for i, u in enumerate(users)]}


def matches(site, path, query):
    """Evaluates KQL restrictions joined by AND (property:value, or a free word on the path)."""
    props = {"contentclass": "STS_Site", "webtemplate": DATA["sites"][site]["template"], "path": path}
    for term in re.split(r"\s+AND\s+", query.strip()):
        name, sep, value = term.partition(":")
        if sep:
            if props.get(name.lower(), "").lower() != value.strip('"').lower():
                return False
        elif term.lower() not in path.lower():
            return False
    return True


def search(root, params):
    query = params.get("querytext", "").strip("'")
    rowlimit = int(params.get("rowlimit", "10"))
    hits = [root + s for s in sorted(DATA["sites"]) if matches(s, root + s, query)]
    rows = [{"Cells": [{"Key": "Path", "Value": p, "ValueType": "Edm.String"}]} for p in hits[:rowlimit]]
    relevant = {"RowCount": len(rows), "Table": {"Rows": rows}, "TotalRows": len(hits), "TotalRowsIncludingDuplicates": len(hits)}
    return {"ElapsedTime": 0, "PrimaryQueryResult": {"RelevantResults": relevant}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    disable_nagle_algorithm = True

    def authorized(self):
        scheme, _, value = (self.headers.get("Authorization") or "").partition(" ")
        if scheme.lower() == "basic":
            user, _, password = base64.b64decode(value).decode("utf-8").partition(":")
            if DATA["accounts"].get(user) == password:
                return True
        self.send(401, "text/plain", "Unauthorized", [("WWW-Authenticate", 'Basic realm="stand-in"')])
        return False

    def send(self, code, ctype, text, headers=()):
        body = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for h in headers:
            self.send_header(*h)
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not self.authorized():
            return
        if self.path.lower() != "/ews/exchange.asmx":
            return self.send(404, "text/plain", "Not found")
        self.send(200, "text/xml; charset=utf-8", resolve_names(body))

    def do_GET(self):
        if not self.authorized():
            return
        url = urllib.parse.urlsplit(self.path)
        site, _, api = urllib.parse.unquote(url.path).partition("/_api/")
        root = "%s://%s" % ("https" if isinstance(self.connection, ssl.SSLSocket) else "http", self.headers.get("Host"))
        params = {k.lower(): v for k, v in urllib.parse.parse_qsl(url.query)}
        if api.lower() == "web/siteusers" and site in DATA["sites"]:
            result = site_users(site)
        elif api.lower() == "search/query":
            result = search(root, params)
        else:
            error = {"odata.error": {"code": "-1, Microsoft.SharePoint.Client.ResourceNotFoundException",
                                     "message": {"lang": "en-US", "value": "Cannot find resource for the request."}}}
            return self.send(404, "application/json;odata=nometadata", json.dumps(error))
        self.send(200, "application/json;odata=nometadata;charset=utf-8", json.dumps(result))

    def log_message(self, *args):
        pass


def serve(port, context=None):
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    if context:
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


serve(int(sys.argv[2]))
if len(sys.argv) > 5:
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(sys.argv[4], sys.argv[5])
    serve(int(sys.argv[3]), tls)
threading.Event().wait()
