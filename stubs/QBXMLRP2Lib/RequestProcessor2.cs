// A plain stand-in for QuickBooks Desktop's qbXML request processor (the COM library QBXMLRP2Lib),
// used because QuickBooks can't run here. Only what qb-bridge calls is here, written from its calls.
// The company open in QuickBooks is a company file: an XML document whose root holds qbXML <X>Ret
// elements. Each <X>QueryRq is answered with copies of those <X>Ret elements, read at the time of the request;
// as in QuickBooks, a transaction's line items come back only when the query says IncludeLineItems.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace QBXMLRP2Lib;

public enum QBXMLRPConnectionType { localQBD }

public enum QBFileMode { qbFileOpenDoNotCare }

public interface RequestProcessor2
{
    string ProcessRequest(string ticket, string request);
    void EndSession(string ticket);
    void CloseConnection();
}

public class RequestProcessor2Class : RequestProcessor2
{
    private string? _companyFile;

    /// <summary>
    /// This stub opens no connection, unlike QuickBooks' OpenConnection2, which connects to the
    /// running QuickBooks.
    /// </summary>
    public void OpenConnection2(string appID, string appName, QBXMLRPConnectionType connType) { }

    /// <summary>Opens the company file named by qbFile, or else by QB_COMPANY_FILE, and returns a session ticket.</summary>
    public string BeginSession(string qbFile, QBFileMode mode)
    {
        var path = string.IsNullOrEmpty(qbFile) ? Environment.GetEnvironmentVariable("QB_COMPANY_FILE") : qbFile;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            throw new COMException($"No company file to open: '{path}'", unchecked((int)0x80040408));
        _companyFile = path;
        return Guid.NewGuid().ToString();
    }

    public string ProcessRequest(string ticket, string request)
    {
        var rq = new XmlDocument(); rq.LoadXml(request);
        var company = new XmlDocument(); company.Load(_companyFile!);
        var rs = new XmlDocument(); rs.LoadXml("<?xml version=\"1.0\"?><QBXML><QBXMLMsgsRs/></QBXML>");
        var msgsRs = rs.DocumentElement!.FirstChild!;

        foreach (XmlNode query in rq.SelectSingleNode("/QBXML/QBXMLMsgsRq")!.ChildNodes)
        {
            if (!query.Name.EndsWith("QueryRq")) continue;
            var type = query.Name[..^"QueryRq".Length];
            var max = int.TryParse(query.SelectSingleNode("MaxReturned")?.InnerText, out var m) ? m : int.MaxValue;
            var keep = query.SelectNodes("IncludeRetElement")!.Cast<XmlNode>().Select(e => e.InnerText).ToList();
            var lineItems = query.SelectSingleNode("IncludeLineItems")?.InnerText == "true";

            var queryRs = rs.CreateElement(type + "QueryRs");
            // Query filters other than MaxReturned, IncludeRetElement and IncludeLineItems are
            // ignored here, while QuickBooks applies them.
            foreach (XmlNode ret in company.DocumentElement!.SelectNodes(type + "Ret")!)
            {
                if (queryRs.ChildNodes.Count >= max) break;
                var copy = rs.ImportNode(ret, true);
                foreach (var child in copy.ChildNodes.Cast<XmlNode>().Where(c => (keep.Count > 0 && !keep.Contains(c.Name))
                             || (!lineItems && (c.Name.EndsWith("LineRet") || c.Name.EndsWith("LineGroupRet")))).ToList())
                    copy.RemoveChild(child);
                queryRs.AppendChild(copy);
            }
            var found = queryRs.HasChildNodes;
            queryRs.SetAttribute("statusCode", found ? "0" : "1");
            queryRs.SetAttribute("statusSeverity", found ? "Info" : "Warn");
            queryRs.SetAttribute("statusMessage", found ? "Status OK" : $"No {type} matched the query.");
            msgsRs.AppendChild(queryRs);
        }
        return rs.OuterXml;
    }

    public void EndSession(string ticket) => _companyFile = null;

    public void CloseConnection() { }
}
