/*
 * Plain data holders for an offline QR request (a command, a NIP and document strings) and for a
 * per-document result with a hash, two URLs and error text.
 */
using System.Collections.Generic;

namespace KSeFClient.Services
{
    public class QrOfflineRequest
    {
        public string Command = "";
        public string NIP = "";
        public System.Collections.Generic.List<string> Docs = new System.Collections.Generic.List<string>();
    }

    public class QrOfflineDocResult
    {
        public string Doc;
        public string Hash;
        public string Url1;
        public string Url2;
        public string Error;
    }

}
