// Stand-in for part of nChannel's framework (the maker's, not to be had): the nChannel API client that
// CloudProcessor2's NQueue mode calls, and the types it reads.
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace nChannel.Framework.v1_0
{
    public enum APIAction
    {
        Read
    }

    public static class API
    {
        public static class Queue
        {
            public enum Actions
            {
                CloudWorkQueue
            }
        }

        // The address of up to count items of the action in the given status.
        public static string GetRoot(string apiUrl, Queue.Actions action, string status, int count)
        {
            return apiUrl.TrimEnd('/') + "/" + action + "?status=" + status + "&count=" + count;
        }
    }

    public static class APIWrapper
    {
        // Sends the request with the token (Read, the only action, is a GET) and reads its JSON body into T;
        // a refused or failed request throws WebException.
        public static APIResponse SubmitSimple<T>(string url, string token, APIAction action)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = token;
                return new APIResponse(JsonConvert.DeserializeObject<T>(client.DownloadString(url)));
            }
        }
    }

    public class APIResponse
    {
        private readonly object _object;

        public APIResponse(object value)
        {
            _object = value;
        }

        public T GetObject<T>()
        {
            return (T)_object;
        }
    }
}

namespace nChannel.Framework.v1_0.Enums
{
    public enum Work_WorkStatus
    {
        Pending = 1
    }
}

namespace nChannel.Framework.v1_0.Collections
{
    public class Work_Queue
    {
        public int ID { get; set; }
    }

    public class Work_Queues : List<Work_Queue>
    {
    }
}
