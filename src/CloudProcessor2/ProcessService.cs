/*
 * Runs as a Windows service that repeatedly hands queued work to a separate SyncManagerExecute
 * program through framework queue processors. OnStart reads app settings and picks one of two
 * modes: when UseNQueue is true, a five-second timer polls an API for pending work items;
 * otherwise _maxRunning threads each loop over three storage queues. Processor completion and
 * failure events update shared counters through Interlocked. _running tracks live timer-started
 * jobs so polling holds back new ones once _maxRunning are live. OnStop clears _run so the queue
 * loops end after their current pass, and writes the success and failure totals to the event log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using nChannel.Framework.v1_0.Utilities;

namespace CloudProcessor2
{
    /// <summary>
    /// The ServiceName set in InitializeComponent, "CloudProcessor2", matches the name
    /// ProjectInstaller registers.
    /// </summary>
    public class ProcessService : ServiceBase
    {
        #region Members

        private IContainer components = null;
        private string _apiUrl;

        /// <summary>
        /// Success and failure totals, changed only through Interlocked from worker callbacks, then
        /// reported and reset by OnStop.
        /// </summary>
        private long _failedMessagesCount;
        private long _successfulMessagesCount;
        /// <summary>
        /// Holds the last thread started by OnStart's loop.
        /// </summary>
        private Thread _thread;

        private readonly string _assemblyCachePath = ConfigurationManager.AppSettings["CachePath"];
        private int _maximumWait = 3000;

        /// <summary>
        /// Bounds concurrency: it sets the number of worker threads in storage-queue mode, and both
        /// the API page size and the cap on live jobs in NQueue mode.
        /// </summary>
        private int _maxRunning = 5;

        private int _minimumWait = 500;
        private readonly EventLog _myLog = new EventLog();

        private string _processExecute = string.Empty;
        /// <summary>
        /// Loop flag for RunTasks threads, set true by OnStart and false by OnStop.
        /// </summary>
        private bool _run = false;
        /// <summary>
        /// Count of timer-started jobs that have not yet raised Completed or CompletedWithError;
        /// incremented by the poll and decremented by those handlers.
        /// </summary>
        private int _running = 0;
        private System.Timers.Timer _timer;
        private System.Timers.Timer timer2;
        private string _storageConnection = string.Empty;
        private readonly string _storageKey = ConfigurationManager.AppSettings["StorageKey"];

        private readonly string _token = ConfigurationManager.AppSettings["APIToken"];
        private int _waitIncrement = 100;
        private readonly string _wfCachePath = ConfigurationManager.AppSettings["WFCachePath"];
        private System.Timers.Timer timerNQueue;

        #endregion

        public ProcessService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            _myLog.Source = "Cloud Processor 2";
            // Set before any worker thread starts, since RunTasks exits at once when _run is
            // false.
            _run = true;
            _successfulMessagesCount = 0;
            _failedMessagesCount = 0;

            // Strips the executable's file name from the entry assembly path, leaving its folder,
            // then appends the worker's relative path; e.g. D:\svc\CloudProcessor2.exe becomes
            // D:\svc\SyncManagerExecute\SyncManagerExecute.exe.
            _processExecute = System.Reflection.Assembly.GetEntryAssembly().Location.Replace(@"CloudProcessor2.exe", "") +
                              @"SyncManagerExecute\SyncManagerExecute.exe";

            // Builds an Azure Storage connection string from the StorageAccount and StorageKey
            // settings; it is passed to every storage-queue processor.
            _storageConnection = @"DefaultEndpointsProtocol=https;AccountName=" +
                                 ConfigurationManager.AppSettings["StorageAccount"] + @";AccountKey=" +
                                 ConfigurationManager.AppSettings["StorageKey"];
            _apiUrl = ConfigurationManager.AppSettings["APIUrl"];

            try
            {
                // Scales concurrency by core count; e.g. 4 cores with MaxRunningPerCore 2 gives 8.
                // A missing or non-numeric setting makes int.Parse throw, and the catch falls back
                // to 5.
                _maxRunning = Environment.ProcessorCount*
                              int.Parse(ConfigurationManager.AppSettings["MaxRunningPerCore"]);
            }
            catch (Exception)
            {
                _maxRunning = 5;
            }

            try
            {
                // Each wait setting uses the same pattern: a missing value (int.Parse of null) or
                // bad text keeps the default shown in the catch.
                _maximumWait = int.Parse(ConfigurationManager.AppSettings["WaitMaximum"]);
            }
            catch (Exception)
            {
                _maximumWait = 3000;
            }

            try
            {
                _minimumWait = int.Parse(ConfigurationManager.AppSettings["WaitMinimum"]);
            }
            catch (Exception)
            {
                _minimumWait = 500;
            }

            try
            {
                _waitIncrement = int.Parse(ConfigurationManager.AppSettings["WaitIncrement"]);
            }
            catch (Exception)
            {
                _waitIncrement = 100;
            }

            // Convert.ToBoolean returns false for a missing setting, so storage-queue mode is the
            // default; text other than true or false throws a FormatException out of OnStart.
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["UseNQueue"]))
            {
                timerNQueue = new System.Timers.Timer();
                // The handler stops and restarts the timer, so the next poll comes about five
                // seconds after the previous one finishes.
                timerNQueue.Interval = 5000;
                timerNQueue.Elapsed += timerNQueue_Elapsed;
                timerNQueue.Enabled = true;
            }
            else
            {
                // Starts _maxRunning independent threads, each running the full three-queue loop;
                // with 8 that means 8 threads and up to 24 processors at once.
                for (int i = 0; i < _maxRunning; i++)
                {
                    _thread = new Thread(() => RunTasks(ConfigurationManager.AppSettings["StorageQueueName"]));
                    _thread.Start();
                }
            }
        }

        protected override void OnStop()
        {
            // timer2 is created and enabled in InitializeComponent and is stopped here first.
            timer2.Stop();
            if (timerNQueue != null)
            {
                timerNQueue.Stop();
                timerNQueue.Enabled = false;
            }
            // Worker threads check _run only at the top of their loop, so each finishes its
            // current pass (its tasks and the one-second sleep) before exiting. The totals logged
            // below can therefore leave out work still in flight.
            _run = false;
            _myLog.WriteEntry("Processed " + _successfulMessagesCount + " messages successfully and had " + _failedMessagesCount +
                              " messages fail.", EventLogEntryType.Information);
            _successfulMessagesCount = 0;
            _failedMessagesCount = 0;
        }

        /// <summary>
        /// One worker thread's loop: each pass starts processors for the base queue and its "items"
        /// and "customers" queues in parallel, waits for all three, sleeps one second, and repeats
        /// while _run holds. Queue names come straight from the StorageQueueName setting.
        /// </summary>
        private void RunTasks(string queueName)
        {
            List<Task> taskResults = new List<Task>(); // results for each thread

            while (_run)
            {
                try
                {
                    // The list is reused across passes; clearing it keeps WaitAll to this pass's
                    // tasks.
                    taskResults.Clear();

                    try
                    {
                        // -------------------------
                        // CloudProcessor2 Original Cloud Queue
                        // -------------------------
                        var process = new nChannel.Framework.v1_0.Queue.ProcessStorageQueueMessage();
                        // Only this general-queue processor subscribes to Completed, so only its
                        // successes are counted; all three report failures through
                        // CompletedWithError.
                        process.CompletedWithError += CompletedWithError;
                        process.Completed += process_Completed;
                        var info = new nChannel.Framework.v1_0.Queue.StorageQueueMessageStartInfo(ConfigurationManager.AppSettings["StorageQueueName"], _token,
                            _storageConnection, _processExecute, _assemblyCachePath);

                        // Each setup block has its own try, so a failure building one queue's
                        // processor is logged and the other queues still run this pass.
                        taskResults.Add(Task.Factory.StartNew(() => process.Run(info, true)));
                    }
                    catch (Exception ex)
                    {
                        CompletedWithError(ex, "Error with Cloud Processor on General Queue on Machine: " + Environment.MachineName);
                    }

                    try
                    {
                        // -------------------------
                        // CloudProcessor Items Queue
                        // -------------------------
                        var processitem = new nChannel.Framework.v1_0.Queue.ProcessStorageQueueMessage();
                        processitem.CompletedWithError += CompletedWithError;
                        // The queue name is the base name with "items" appended; e.g. base "work"
                        // gives "workitems".
                        var infoitem = new nChannel.Framework.v1_0.Queue.StorageQueueMessageStartInfo(
                            ConfigurationManager.AppSettings["StorageQueueName"] + "items", _token, _storageConnection, _processExecute,
                            _assemblyCachePath);

                        taskResults.Add(Task.Factory.StartNew(() => processitem.Run(infoitem, true)));
                    }
                    catch (Exception ex)
                    {
                        CompletedWithError(ex, "Error with Cloud Processor on Items Queue on Machine: " + Environment.MachineName);
                    }

                    try
                    {
                        // -------------------------
                        // CloudProcessor Customer Queue
                        // -------------------------
                        var processcustomer = new nChannel.Framework.v1_0.Queue.ProcessStorageQueueMessage();
                        processcustomer.CompletedWithError += CompletedWithError;
                        // The base queue name with "customers" appended, e.g. "workcustomers".
                        var infocustomer = new nChannel.Framework.v1_0.Queue.StorageQueueMessageStartInfo(
                            ConfigurationManager.AppSettings["StorageQueueName"] + "customers", _token, _storageConnection, _processExecute,
                            _assemblyCachePath);

                        taskResults.Add(Task.Factory.StartNew(() => processcustomer.Run(infocustomer, true)));
                    }
                    catch (Exception ex)
                    {
                        CompletedWithError(ex,
                            "Error with Cloud Processor on Customer Queue on Machine: " + Environment.MachineName);
                    }

                    // Wait for tasks to complete
                    if (taskResults.Count > 0) Task.WaitAll(taskResults.ToArray());
                }
                catch (Exception ex)
                {
                    // Catches anything escaping the pass, including task exceptions that
                    // Task.WaitAll rethrows as an AggregateException, so the thread keeps looping.
                    CompletedWithError(ex, "Error with Cloud Processor on " + Environment.MachineName);
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Timer-driven poll: asks the API for up to _maxRunning pending work items and starts a
        /// processor for each one while fewer than _maxRunning jobs are live.
        /// </summary>
        private void timerNQueue_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping the timer first keeps a slow poll from overlapping the next Elapsed event,
            // which System.Timers.Timer would otherwise raise on another thread.
            timerNQueue.Stop();

            try
            {
                // The Pending status is sent as its numeric value, because GetHashCode on an
                // int-backed enum returns that value, here rendered as text; _maxRunning is the
                // item count requested.
                var getStorageQueueMessagesApi = nChannel.Framework.v1_0.API.GetRoot(_apiUrl, nChannel.Framework.v1_0.API.Queue.Actions.CloudWorkQueue, nChannel.Framework.v1_0.Enums.Work_WorkStatus.Pending.GetHashCode().ToString(), _maxRunning);
                var response = nChannel.Framework.v1_0.APIWrapper.SubmitSimple<nChannel.Framework.v1_0.Collections.Work_Queues>(getStorageQueueMessagesApi, _token, nChannel.Framework.v1_0.APIAction.Read);
                var messages = response.GetObject<nChannel.Framework.v1_0.Collections.Work_Queues>();

                if (messages.Count == 0)
                {
                }
                else
                {
                    foreach (var message in messages)
                    {
                        // Skips rather than breaks: e.g. with _maxRunning 8, _running 6 and five
                        // messages, the first two start and the other three are left for a later
                        // poll.
                        if (!(_running < _maxRunning)) continue;

                        var info = new nChannel.Framework.v1_0.Queue.NQueueStartInfo(_token, _processExecute, _assemblyCachePath, _apiUrl, message.ID, _wfCachePath);
                        var process = new nChannel.Framework.v1_0.Queue.ProcessNQueueMessage();
                        process.Completed += process_Completed;
                        process.CompletedWithError += CompletedWithError;
                        Task.Factory.StartNew(() => process.Run(info, true));
                        // Counted after the task is queued; the matching decrement comes from
                        // process_Completed or CompletedWithError.
                        Interlocked.Increment(ref _running);
                    }
                }
            }
            catch (Exception ex)
            {
                // Poll failures, such as an API or response error, are logged and polling goes on.
                _myLog.WriteEntry(Utility.UnwindNestedExceptions(ex), EventLogEntryType.Error);
            }
            // Restarted after both success and a logged failure, so polling continues.
            timerNQueue.Start();
        }

        /// <summary>
        /// Shared failure handler for processor events and for exceptions caught in RunTasks: it
        /// lowers _running, raises the failure total and logs the unwound exception chain.
        /// </summary>
        private void CompletedWithError(Exception ex, string message)
        {
                Interlocked.Decrement(ref _running);
            Interlocked.Increment(ref _failedMessagesCount);
            _myLog.WriteEntry(Utility.UnwindNestedExceptions(ex), EventLogEntryType.Error);
        }

        /// <summary>
        /// Success handler: raises the success total and frees a slot in _running for the next
        /// poll.
        /// </summary>
        private void process_Completed()
        {
            Interlocked.Increment(ref _successfulMessagesCount);
            Interlocked.Decrement(ref _running);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates timer2 enabled at a 2000 ms interval and sets the service name used by the
        /// service control manager; the BeginInit/EndInit pair applies the timer settings as one
        /// batch.
        /// </summary>
        private void InitializeComponent()
        {
            timer2 = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize) (timer2)).BeginInit();
            timer2.Enabled = true;
            timer2.Interval = 2000D;
            ServiceName = "CloudProcessor2";
            ((System.ComponentModel.ISupportInitialize) (timer2)).EndInit();
        }
    }
}
