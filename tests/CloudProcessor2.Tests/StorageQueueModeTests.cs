/*
 * Puts one message in each of three freshly named queues in the development storage account, plus
 * a blank message the worker refuses, then runs the service against them. It checks that every
 * message reaches the worker and is removed, and that the event log counts them.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using Xunit;

namespace CloudProcessor2.Tests
{
    public class StorageQueueModeTests
    {
        [Fact]
        public void MessagesOfTheThreeQueuesAreRunRemovedAndCounted()
        {
            // "cp" plus 12 lowercase hex digits gives a unique, valid queue name, so runs never
            // share queues.
            string name = "cp" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var client = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudQueueClient();
            var queues = new[] { "", "items", "customers" }.Select(suffix => client.GetQueueReference(name + suffix)).ToArray();
            // The spaces and quotes in the first text check that it reaches the worker whole on
            // its standard input.
            var texts = new[] { "{\"job\": \"a b \\\"c\\\"\"}", "item 42", "customer 7" };
            for (int i = 0; i < queues.Length; i++)
            {
                queues[i].CreateIfNotExists();
                queues[i].AddMessage(new CloudQueueMessage(texts[i]));
            }
            queues[0].AddMessage(new CloudQueueMessage(" ")); // the worker refuses it

            // With no MaxRunningPerCore setting the service falls back to 5 threads.
            var service = new ServiceRun("StorageQueueName", name, "MaxRunningPerCore", null);
            service.Start();
            service.WaitFor(() => texts.All(text => service.Output.Contains("ran " + text + " with"))
                                  && service.EventLog.Contains("exited with code 1")
                                  && queues.All(queue => queue.PeekMessage() == null));
            Thread.Sleep(1000);
            service.Stop();

            // Only the general queue's processor counts its successes.
            Assert.Contains("Processed 1 messages successfully and had 1 messages fail.", service.EventLog);
        }
    }
}
