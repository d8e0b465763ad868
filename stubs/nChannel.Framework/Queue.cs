// Stand-in for part of nChannel's framework (the maker's, not to be had): takes a piece of work from an Azure
// storage queue or the nChannel API's work queue and runs the worker program SyncManagerExecute on it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.Storage;

namespace nChannel.Framework.v1_0.Queue
{
    public class StorageQueueMessageStartInfo
    {
        public StorageQueueMessageStartInfo(string queueName, string token, string storageConnection, string processExecute, string assemblyCachePath)
        {
            QueueName = queueName;
            Token = token;
            StorageConnection = storageConnection;
            ProcessExecute = processExecute;
            AssemblyCachePath = assemblyCachePath;
        }

        public string QueueName { get; }
        public string Token { get; }
        public string StorageConnection { get; }
        public string ProcessExecute { get; }
        public string AssemblyCachePath { get; }
    }

    public class NQueueStartInfo
    {
        public NQueueStartInfo(string token, string processExecute, string assemblyCachePath, string apiUrl, int id, string wfCachePath)
        {
            Token = token;
            ProcessExecute = processExecute;
            AssemblyCachePath = assemblyCachePath;
            APIUrl = apiUrl;
            ID = id;
            WFCachePath = wfCachePath;
        }

        public string Token { get; }
        public string ProcessExecute { get; }
        public string AssemblyCachePath { get; }
        public string APIUrl { get; }
        public int ID { get; }
        public string WFCachePath { get; }
    }

    public abstract class ProcessQueueMessage
    {
        public event Action Completed;
        public event Action<Exception, string> CompletedWithError;

        // Raises Completed when the work ran, CompletedWithError when it threw; nothing when there was none.
        protected void Process(Func<bool> work, string failure)
        {
            try
            {
                if (work()) Completed?.Invoke();
            }
            catch (Exception ex)
            {
                CompletedWithError?.Invoke(ex, failure);
            }
        }

        // Runs the worker with the work on its standard input and the rest as its arguments; throws when it
        // exits non-zero. Without waitForExit it is left running and false is returned.
        protected static bool RunWorker(string processExecute, string work, bool waitForExit, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(processExecute.Replace('\\', Path.DirectorySeparatorChar),
                string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };
            using (var worker = System.Diagnostics.Process.Start(startInfo))
            {
                worker.StandardInput.Write(work);
                worker.StandardInput.Close();
                if (!waitForExit) return false;
                string error = worker.StandardError.ReadToEnd();
                worker.WaitForExit();
                if (worker.ExitCode != 0)
                {
                    throw new Exception("SyncManagerExecute exited with code " + worker.ExitCode + ": " + error);
                }
                return true;
            }
        }
    }

    public class ProcessStorageQueueMessage : ProcessQueueMessage
    {
        // Takes one message from the queue (created when missing), runs the worker on it and deletes it.
        public void Run(StorageQueueMessageStartInfo info, bool waitForExit)
        {
            Process(() =>
            {
                var queue = CloudStorageAccount.Parse(info.StorageConnection).CreateCloudQueueClient().GetQueueReference(info.QueueName);
                queue.CreateIfNotExists();
                var message = queue.GetMessage();
                if (message == null) return false;
                try
                {
                    return RunWorker(info.ProcessExecute, message.AsString, waitForExit, info.Token, info.AssemblyCachePath);
                }
                finally
                {
                    try
                    {
                        queue.DeleteMessage(message);
                    }
                    catch (StorageException ex) when (ex.RequestInformation.HttpStatusCode == 404)
                    {
                        // Already gone: under Mono a DELETE that the queue carried out can fail and be sent again.
                    }
                }
            }, "Error with a message of queue " + info.QueueName);
        }
    }

    public class ProcessNQueueMessage : ProcessQueueMessage
    {
        // Runs the worker for the work queue item.
        public void Run(NQueueStartInfo info, bool waitForExit)
        {
            Process(() => RunWorker(info.ProcessExecute, info.ID.ToString(), waitForExit, info.APIUrl, info.Token, info.AssemblyCachePath, info.WFCachePath),
                "Error with work queue item " + info.ID);
        }
    }
}
