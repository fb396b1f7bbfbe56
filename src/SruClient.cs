/*
 * Sends SRU searchRetrieve requests over HTTP, keeping each record's XML, the raw responses and a
 * title list in fields the callers read afterwards. sruQuery clears that shared state and builds
 * the request URL from baseURL, Version and its arguments. It reads the whole response into rawXML
 * and walks it with an XmlTextReader for the server's total, the record payloads and their
 * positions. If that page stops short of both the server's total and the range asked for,
 * sruQuery_Ex fetches further pages recursively into the same lists before sruQuery extracts
 * titles per schema. Failure is signalled by a false return, with connection errors described in
 * ErrorMessage.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Xml;

namespace Sru
{
    public class SruClient
    {
        /// <summary>
        /// Lowercased, these names match title-extraction cases in sruQuery, but the query methods
        /// take the schema as a plain string, not this enum.
        /// </summary>
        public enum SCHEMA
        {
            MARCXML,
            DC,
            MODS
        }

        /// <summary>
        /// Sent as the User-Agent header on every request made by both query methods.
        /// </summary>
        private const string cUserAgent = "MarcEdit 5.0 SRU Client";
        /// <summary>
        /// Null by default; a null or empty value means requests go without a proxy.
        /// </summary>
        private string pProxy;
        /// <summary>
        /// Neither query method writes this field; it holds only what RecordString is given.
        /// </summary>
        private string pResultSet = "";
        private string pErrorMessage = "";
        private string pbaseurl = "";
        private string prawXML = "";
        private string pVersion = "1.1";
        /// <summary>
        /// Kept as text and parsed with Convert.ToInt32 when deciding whether to page, so it must
        /// stay numeric.
        /// </summary>
        private string pRetrievedRecords = "0"; 

        /// <summary>
        /// Filled after all pages are fetched; for MODS and DC it has one entry per element of
        /// pRecordSet.
        /// </summary>
        private System.Collections.ArrayList ptitle = new System.Collections.ArrayList();
        private System.Collections.ArrayList pRecordSet = new System.Collections.ArrayList();

        public SruClient() { }
        
        public string rawXML
        {
            set { prawXML = value; }
            get { return prawXML; }
        }
        public string RecordString
        {
            set { pResultSet = value; }
            get { return pResultSet; }
        }

        /// <summary>
        /// Assigning this property appends the given list to RecordSet as one element rather than
        /// replacing the list.
        /// </summary>
        public ArrayList RecordSet
        {
            set { pRecordSet.Add(value); }
            get { return pRecordSet; }
        }
        public string baseURL
        {
            set { pbaseurl = value; }
            get { return pbaseurl; }
        }

        public string ErrorMessage
        {
            set { pErrorMessage = value; }
            get { return pErrorMessage; }
        }

        /// <summary>
        /// As with RecordSet, assignment appends the value as one element instead of replacing the
        /// list.
        /// </summary>
        public System.Collections.ArrayList title
        {
            set { ptitle.Add(value); }
            get { return ptitle; }
        }

        /// <summary>
        /// Expected to be an absolute URI string; sruQuery and sruQuery_Ex both ignore a value that
        /// fails to parse.
        /// </summary>
        public string Set_Proxy
        {
            set { pProxy = value; }
            get { return pProxy; }
        }
        public string RetrievedRecords
        {
            set { pRetrievedRecords = value; }
            get { return pRetrievedRecords; }
        }

        public string Version
        {
            get { return pVersion; }
            set { pVersion = value; }
        }

        /// <summary>
        /// Uses MARC21XML as the schema, which the title step reads as MARCXML.
        /// </summary>
        public System.Boolean sruQuery(string sQuery, int intstart, int intMax)
        {
            return sruQuery(sQuery, intstart, intMax, "MARC21XML", true);
        }

        public System.Boolean sruQuery(string sQuery, int intstart, int intMax, String sSchema)
        {
            return sruQuery(sQuery, intstart, intMax, sSchema, true);
        }

        public System.Boolean sruQuery(string sQuery, int intstart, int intMax, String sSchema, bool toMARC)
        {
            WebProxy proxy = null;
            string url = "";

            // A malformed proxy URI throws inside the try and is swallowed, leaving proxy null so
            // the request goes direct.
            if (Set_Proxy != null)
            {
                try
                {
                    if (Set_Proxy != "")
                    {
                        Uri urlProxy = new Uri(Set_Proxy);
                        proxy = new WebProxy(urlProxy);
                    }
                }
                catch {/*ignore error*/ }
            }

            Stream xs;
            HttpWebRequest hwrRequest;
            XmlTextReader xtrReader;
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;     //This is a security hack to defeat external entity exploits
            XmlNamespaceManager manager = new XmlNamespaceManager(xDoc.NameTable);
            
            // Clearing here keeps results from a previous query out of this one; sruQuery_Ex only
            // appends and never clears.
            RecordSet.Clear();
            title.Clear();
            rawXML = "";
            RetrievedRecords = "0";
            System.Xml.XmlNodeList xNodeList;

            try
            {
                url = baseURL + "?operation=searchRetrieve&version=" + this.Version + "&query=" + sQuery +
                    "&recordSchema=" + sSchema + "&startRecord=" + intstart.ToString() + "&maximumRecords=" +
                    intMax.ToString();                

                hwrRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                if (proxy != null)
                {
                    hwrRequest.Proxy = proxy;
                }
                
                hwrRequest.UserAgent = cUserAgent;
                WebResponse wr;
                // GetResponse throws a WebException for network failures and error HTTP statuses,
                // which the catch below turns into a false return.
                wr = hwrRequest.GetResponse();
                xs = wr.GetResponseStream();
                using (StreamReader sr = new StreamReader(xs))
                {
                    rawXML = sr.ReadToEnd();
                }
                // The reader parses the saved string rather than the network stream, so rawXML
                // keeps the exact response text.
                xtrReader = new XmlTextReader(rawXML, System.Xml.XmlNodeType.Document, null); 
                xtrReader.XmlResolver = null;
            }
            catch (Exception e)
            {
                // The message carries an HTML line break, so it is shaped for display on a page.
                this.ErrorMessage = e.Message + "\n<br>Unable to connect to " + baseURL;
                return false;
            }
            // This keeps the last recordPosition seen in the page, meaning the highest position
            // returned so far. Where the server sends no positions, each record counts one on
            // from intstart - 1.
            string RecordPosition = (intstart - 1).ToString();
            while (xtrReader.Read())
            {
                if (xtrReader.NodeType == XmlNodeType.Element)
                {
                    // A substring match, so prefixed names such as srw:numberOfRecords are caught,
                    // as is any element whose name contains this text.
                    if (xtrReader.Name.IndexOf("numberOfRecords") > -1)
                    {
                        RetrievedRecords = xtrReader.ReadString(); 
                    }
                    if (xtrReader.Name.IndexOf("recordData") > -1)
                    {
                        // ReadInnerXml returns the record's content as a string and moves the
                        // reader past the recordData element, so elements inside the record are
                        // not matched by this loop.
                        RecordSet.Add(xtrReader.ReadInnerXml());
                        RecordPosition = (Convert.ToInt32(RecordPosition) + 1).ToString();
                    }
                    if (xtrReader.Name.IndexOf("recordPosition") > -1)
                    {
                        // A position sent by the server replaces the local count, so later records
                        // count on from the server's number.
                        RecordPosition = xtrReader.ReadString(); 
                    }
                }
            }
            // RecordSet and RetrievedRecords are already updated by this point; the reader is not
            // needed after this.
            xtrReader.Close();
            // The next page is fetched only while the last position is below both the server's
            // total and the last position wanted, intstart + intMax - 1. For example, with a total
            // of 50, start 1, intMax 25 and 10 records returned, the next call gets start 11 and
            // maximum 15. Convert.ToInt32 throws if either value isn't numeric.
            int intLast = intstart + intMax - 1;
            if (Convert.ToInt32(RecordPosition) < Convert.ToInt32(RetrievedRecords) && 
                Convert.ToInt32(RecordPosition) < intLast)
            {
                // The follow-up pages add to RecordSet and rawXML before any titles are pulled out
                // below. This way titles cover every page. A page that fails fails the query.
                if (!sruQuery_Ex(sQuery, Convert.ToInt32(RecordPosition) + 1, (intLast - Convert.ToInt32(RecordPosition)), sSchema, intLast))
                {
                    return false;
                }
            }
            
            // The title list follows RecordSet. "Undefined" stands in for a record with no title,
            // so that in MODS and DC the title index stays lined up with the record index. MARC21XML
            // is read as MARCXML; other schemas add no titles.
            for (int i = 0; i < RecordSet.Count; i++)
            {
                switch (sSchema.ToLower())
                {
                    case "mods":
                        // The title scan in this case goes by element name, not through the
                        // namespace manager.
                        manager.AddNamespace("mods", "http://www.loc.gov/mods/v3");
                        {
                            //retrieve the title
                            try
                            {
                                xtrReader = new XmlTextReader((string)RecordSet[i], System.Xml.XmlNodeType.Document, null);
                                xtrReader.XmlResolver = null;
                                bool titleFound = false;
                                while (xtrReader.Read())
                                {
                                    if (xtrReader.NodeType == XmlNodeType.Element)
                                    {
                                        // An exact name match, so the first title or mods:title
                                        // element in document order wins.
                                        if (xtrReader.Name == "title" || xtrReader.Name == "mods:title")
                                        {
                                            // ReadString returns the element's text content, the
                                            // title.
                                            title.Add(xtrReader.ReadString());
                                            titleFound = true;
                                            break;
                                        }
                                    }
                                }
                                if (!titleFound)
                                {
                                    title.Add("Undefined");
                                }
                            }
                            catch
                            {
                                // One unparseable record makes the whole query return false,
                                // although RecordSet and rawXML keep everything fetched.
                                return false;
                            }
                        }
                        break;
                    case "dc":
                        manager.AddNamespace("srw_dc", "info:srw/schema/1/dc-schema");
                        manager.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
                        {
                            try
                            {
                                xtrReader = new XmlTextReader((string)RecordSet[i], System.Xml.XmlNodeType.Document, null);
                                xtrReader.XmlResolver = null;
                                bool titleFound = false;
                                while (xtrReader.Read())
                                {
                                    if (xtrReader.NodeType == XmlNodeType.Element)
                                    {
                                        // Matches any element name containing "title", such as
                                        // dc:title, and takes the first in document order.
                                        if (xtrReader.Name.IndexOf("title") > -1)
                                        {
                                            title.Add(xtrReader.ReadString());
                                            titleFound = true;
                                            break;
                                        }
                                    }
                                }
                                if (!titleFound)
                                {
                                    title.Add("Undefined");
                                }
                            }
                            catch
                            {
                                return false;
                            }
                        }
                        break;
                    
                    case "marc21xml":
                    case "marcxml":
                        manager.AddNamespace("marc", "http://www.loc.gov/MARC21/slim");
                        {
                            try
                            {
                                // LoadXml replaces the document each time, so each record's inner
                                // XML must have a single root element.
                                xDoc.LoadXml((string)RecordSet[i]);

                                // An XPath name without a prefix matches only elements in no
                                // namespace, so the namespaced path is tried first and the
                                // unprefixed one serves records with no namespace.
                                xNodeList = xDoc.SelectNodes("marc:record/marc:datafield[@tag='245']/marc:subfield[@code='a']", manager);
                                if (xNodeList == null || xNodeList.Count == 0)
                                {
                                    xNodeList = xDoc.SelectNodes("record/datafield[@tag='245']/subfield[@code='a']", manager);
                                }
                                // Each matching 245 subfield a adds its own entry, so a record
                                // with two of them adds two titles.
                                foreach (System.Xml.XmlNode xNode in xNodeList)
                                {
                                    title.Add(xNode.InnerText);
                                }

                                if (xNodeList.Count <= 0)
                                {
                                    title.Add("Undefined");
                                }
                            }
                            catch
                            {
                                return false;
                            }
                        }
                        break;
                }
            }
            // True also when no records came back, leaving RecordSet and title empty.
            return true;
        }


        /// <summary>
        /// Fetches one more page for sruQuery and recurses until the server's total or intLast, the
        /// last position wanted, is reached. It appends to RecordSet and rawXML and overwrites
        /// RetrievedRecords.
        /// </summary>
        public System.Boolean sruQuery_Ex(string sQuery, int intstart, int intMax, String sSchema, int intLast)
        {
            // The HTTP steps repeat sruQuery's, except that the response is appended to what is
            // already stored.
            string url = "";
            Stream xs;
            HttpWebRequest hwrRequest;
            XmlTextReader xtrReader;

            try
            {
                string xml = "";
                url = baseURL + "?operation=searchRetrieve&version=" + this.Version + "&query=" + sQuery +
                    "&recordSchema=" + sSchema + "&startRecord=" + intstart.ToString() + "&maximumRecords=" +
                    intMax.ToString();
                hwrRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // Set_Proxy applies as in sruQuery: an empty or invalid proxy string is ignored.
                try
                {
                    if (Set_Proxy != null && Set_Proxy != "")
                    {
                        hwrRequest.Proxy = new WebProxy(new Uri(Set_Proxy));
                    }
                }
                catch {/*ignore error*/ }
                hwrRequest.UserAgent = cUserAgent;
                WebResponse wr;
                wr = hwrRequest.GetResponse();
                xs = wr.GetResponseStream();
                using (StreamReader sr = new StreamReader(xs))
                {
                    xml = sr.ReadToEnd();
                }
                // Pages are joined back to back, so after paging rawXML holds several XML
                // documents in a row, not one well-formed document.
                rawXML = rawXML + xml;
                xtrReader = new XmlTextReader(xml, System.Xml.XmlNodeType.Document, null); 
                xtrReader.XmlResolver = null;
            }
            catch (Exception e)
            {
                this.ErrorMessage = e.Message + "\n<br>Unable to connect to " + baseURL;
                return false;
            }
            // Counting restarts one before this page's start, so positions stay global across
            // pages.
            string RecordPosition = (intstart - 1).ToString();
            while (xtrReader.Read())
            {
                if (xtrReader.NodeType == XmlNodeType.Element)
                {
                    if (xtrReader.Name.IndexOf("numberOfRecords") > -1)
                    {
                        // Each page overwrites the total, so the last page read sets
                        // RetrievedRecords.
                        RetrievedRecords = xtrReader.ReadString(); 
                    }
                    if (xtrReader.Name.IndexOf("recordData") > -1)
                    {
                        RecordSet.Add(xtrReader.ReadInnerXml());
                        RecordPosition = (Convert.ToInt32(RecordPosition) + 1).ToString();
                    }
                    if (xtrReader.Name.IndexOf("recordPosition") > -1)
                    {
                        RecordPosition = xtrReader.ReadString(); 
                    }
                }
            }
            // Positions run across the whole result set, so the check uses the last position
            // wanted overall rather than the size of this page. Each call starts one after the last
            // position, and a page that doesn't move it past intstart - 1 ends the loop.
            if (Convert.ToInt32(RecordPosition) < Convert.ToInt32(RetrievedRecords) && 
                Convert.ToInt32(RecordPosition) < intLast && Convert.ToInt32(RecordPosition) >= intstart)
            {
                // For example, with intLast 25 and a page ending at position 20, the next call
                // asks for start 21 and maximum 5.
                return sruQuery_Ex(sQuery, Convert.ToInt32(RecordPosition) + 1, (intLast - Convert.ToInt32(RecordPosition)), sSchema, intLast);
            }
            // Returning true ends the recursion; every caller above returns true in turn, and
            // sruQuery then extracts titles.
            return true;
        }
    }
}
