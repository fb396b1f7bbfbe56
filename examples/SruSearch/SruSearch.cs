using System;

namespace Sru.Examples
{
    /// <summary>
    /// Usage: SruSearch BASEURL QUERY [SCHEMA] [MAX] [PROXY]
    /// </summary>
    public class SruSearch
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: SruSearch BASEURL QUERY [SCHEMA] [MAX] [PROXY]");
                return 2;
            }
            string sSchema = args.Length > 2 ? args[2] : "marcxml";
            int intMax = args.Length > 3 ? Convert.ToInt32(args[3]) : 10;

            SruClient client = new SruClient();
            client.baseURL = args[0];
            client.Set_Proxy = args.Length > 4 ? args[4] : null;
            // The client puts the query into the URL as passed, so it is encoded here.
            if (!client.sruQuery(Uri.EscapeDataString(args[1]), 1, intMax, sSchema))
            {
                Console.WriteLine(client.ErrorMessage);
                return 1;
            }
            Console.WriteLine("Total: " + client.RetrievedRecords);
            Console.WriteLine("Retrieved: " + client.RecordSet.Count);
            foreach (string sTitle in client.title)
            {
                Console.WriteLine(sTitle);
            }
            return 0;
        }
    }
}
