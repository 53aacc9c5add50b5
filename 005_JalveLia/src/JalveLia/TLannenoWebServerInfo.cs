using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace JalveLia.HTTP
{
    /// <summary>
    /// A web server that takes form posts: the items added are posted to ServerURL/path.
    /// </summary>
    public class TLannenoWebServerInfo
    {
        private readonly HttpClient fClient;
        /// <summary>
        /// Items accumulate across posts. Nothing in this class clears them, so every DoPost sends
        /// everything added so far.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> fPostItems = new List<KeyValuePair<string, string>>();

        public TLannenoWebServerInfo(HttpClient client)
        {
            fClient = client;
        }

        public bool Debug { get; set; }

        public string ServerURL { get; set; }

        public void AddPostItem(string name, string value)
        {
            // A null value is posted as an empty field.
            fPostItems.Add(new KeyValuePair<string, string>(name, value ?? ""));
        }

        /// <summary>
        /// Posts the items as a form; the reply body goes to response. False when the server cannot be reached or refuses.
        /// </summary>
        public bool DoPost(string path, Stream response)
        {
            try
            {
                // Trailing slashes are trimmed, so a ServerURL with or without an ending "/" gives
                // exactly one slash before path.
                string url = (ServerURL ?? "").TrimEnd('/') + "/" + path;
                // Blocks the calling thread until the reply arrives.
                using (HttpResponseMessage reply = fClient.PostAsync(url, new FormUrlEncodedContent(fPostItems)).GetAwaiter().GetResult())
                {
                    // The body is copied even for an error status, so response may hold an error
                    // page while the method returns false.
                    reply.Content.ReadAsStream().CopyTo(response);
                    return reply.IsSuccessStatusCode;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is InvalidOperationException || ex is UriFormatException || ex is OperationCanceledException || ex is IOException)
            {
                if (Debug)
                    Trace.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
