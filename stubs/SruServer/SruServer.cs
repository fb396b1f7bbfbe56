// A stand-in for a real SRU server, so that the example program and the tests have one to talk
// to: it answers SRU 1.1 searchRetrieve over HTTP from the MARCXML records in records.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace Sru.Stubs
{
    /// <summary>
    /// A stub SRU server that loads the MARCXML records once in Start and then serves requests one
    /// at a time on a background thread, where Answer filters and pages the records and RecordAs
    /// builds each one in the requested schema.
    /// </summary>
    public static class SruServer
    {
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? Convert.ToInt32(args[0]) : 8080, args.Length > 1 ? Convert.ToInt32(args[1]) : 10);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Answers on http://*:port/ for any path and host name, so requests sent to it as to a
        /// proxy are answered too, with at most pageSize records a response.
        /// </summary>
        public static void Start(int port, int pageSize)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.Load(Path.Combine(AppContext.BaseDirectory, "records.xml"));
            List<XmlNode> records = new List<XmlNode>();
            foreach (XmlNode xNode in xDoc.DocumentElement.SelectNodes("*"))
            {
                records.Add(xNode);
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext(), records, pageSize);
                }
            }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext context, List<XmlNode> records, int pageSize)
        {
            var args = context.Request.QueryString;
            string schema = args["recordSchema"] ?? "marcxml";
            string packing = args["recordPacking"] == "string" ? "string" : "xml";

            // CQL as users type it: the term is what follows the last "=", without quotes.
            string term = args["query"] ?? "";
            // This is not a CQL parser, unlike a real SRU server: indexes, relations and boolean
            // operators are dropped, and the term is matched as a case-insensitive substring of
            // each record's whole text.
            term = term.Substring(term.LastIndexOf('=') + 1).Replace("\"", "").Trim();
            List<XmlNode> found = records.FindAll(r => r.InnerText.IndexOf(term, StringComparison.OrdinalIgnoreCase) > -1);

            int start, max;
            if (!int.TryParse(args["startRecord"], out start) || start < 1) start = 1;
            if (!int.TryParse(args["maximumRecords"], out max)) max = pageSize;

            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.Append("<srw:searchRetrieveResponse xmlns:srw=\"http://www.loc.gov/zing/srw/\">");
            // The requested version is echoed back without any check, so an unsupported version
            // gets no diagnostic.
            sb.Append("<srw:version>" + SecurityElement.Escape(args["version"]) + "</srw:version>");
            switch (schema.ToLower())
            {
                case "marcxml":
                case "marc21xml":
                case "dc":
                case "mods":
                    sb.Append("<srw:numberOfRecords>" + found.Count + "</srw:numberOfRecords><srw:records>");
                    int last = Math.Min(found.Count, start - 1 + Math.Min(max, pageSize));
                    for (int i = start; i <= last; i++)
                    {
                        string record = RecordAs(found[i - 1], schema.ToLower());
                        sb.Append("<srw:record><srw:recordSchema>" + SecurityElement.Escape(schema) +
                            "</srw:recordSchema><srw:recordPacking>" + packing + "</srw:recordPacking><srw:recordData>" +
                            (packing == "string" ? SecurityElement.Escape(record) : record) +
                            "</srw:recordData><srw:recordPosition>" + i + "</srw:recordPosition></srw:record>");
                    }
                    sb.Append("</srw:records>");
                    if (last < found.Count)
                    {
                        sb.Append("<srw:nextRecordPosition>" + (last + 1) + "</srw:nextRecordPosition>");
                    }
                    break;
                default:
                    sb.Append("<srw:numberOfRecords>0</srw:numberOfRecords><srw:diagnostics>" +
                        "<diag:diagnostic xmlns:diag=\"http://www.loc.gov/zing/srw/diagnostic/\">" +
                        "<diag:uri>info:srw/diagnostic/1/66</diag:uri><diag:message>Unknown schema for retrieval</diag:message>" +
                        "</diag:diagnostic></srw:diagnostics>");
                    break;
            }
            sb.Append("</srw:searchRetrieveResponse>");

            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Gives the MARC record as it stands for marcxml, or a DC or MODS record holding its
        /// 245 $a as the title; a record with no 245 $a gets no title element.
        /// </summary>
        private static string RecordAs(XmlNode record, string schema)
        {
            XmlNode xTitle = record.SelectSingleNode("*[local-name()='datafield'][@tag='245']/*[local-name()='subfield'][@code='a']");
            string title = xTitle == null ? null : SecurityElement.Escape(xTitle.InnerText);
            switch (schema)
            {
                case "dc":
                    return "<srw_dc:dc xmlns:srw_dc=\"info:srw/schema/1/dc-schema\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
                        (title == null ? "" : "<dc:title>" + title + "</dc:title>") + "</srw_dc:dc>";
                case "mods":
                    return "<mods xmlns=\"http://www.loc.gov/mods/v3\">" +
                        (title == null ? "" : "<titleInfo><title>" + title + "</title></titleInfo>") + "</mods>";
                default:
                    return record.OuterXml;
            }
        }
    }
}
