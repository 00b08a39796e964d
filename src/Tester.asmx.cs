/*
 * Exposes scenario runs as an ASMX web service. Run inserts a metric row, then queues a task chain
 * that stamps the start time, runs the named scenario with its batch's cancellation token, stamps
 * the end time and any exception, and returns the token. Batches are named cancellation scopes
 * kept in a static registry: cancelling one signals every run holding its token, and NewBatch
 * swaps in a fresh source so later runs start uncancelled. StatusInfo carries each reply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Services;
using Common;
using log4net;
using ServiceUtilities;

namespace Service
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]

    public class Tester : WebService, ITester
    {
        private static readonly log4net.ILog log = LogManager.GetLogger("StressTestService");

        private const string sqlUpdateStartTime = "UPDATE dbo.Metrics SET StartedOn=SYSUTCDATETIME() WHERE MetricId=";
        private const string sqlUpdateEndTime = "UPDATE dbo.Metrics SET EndedOn=SYSUTCDATETIME(), Exception='{0}' WHERE MetricId={1}";
        private const string sqlCreateMetric = "INSERT INTO dbo.Metrics(Scenario, LocalIp) VALUES('{0}', '{1}'); SELECT CAST(@@IDENTITY AS BIGINT)";

        /// <summary>
        /// Counts Run chains started but not finished across all batches. CancelNamedBatch reports
        /// this count, while Run and the status methods report the batch's token holders.
        /// </summary>
        private static int backLog;
        /// <summary>
        /// One instance per batch name, holding the source shared by that batch's runs and how many
        /// runs currently hold its token.
        /// </summary>
        private sealed class CancellationTokenSourceProvider
        {
            /// <summary>
            /// Random key under which the default batch is stored; null or blank names map to it.
            /// </summary>
            private static readonly string DefaultBatchName = Guid.NewGuid().ToString();
            /// <summary>
            /// Providers are added on first request and never removed.
            /// </summary>
            private static readonly Dictionary<string, CancellationTokenSourceProvider> cancellationTokens = new Dictionary<string, CancellationTokenSourceProvider>();
            private static readonly object collectionLock = new object();
            
            private readonly object tokenLock = new object();
            private CancellationTokenSource tokenSource;
            private readonly string batchName;
            
            private int tokenHolders;
            

            static CancellationTokenSourceProvider()
            {
                var provider = new CancellationTokenSourceProvider(DefaultBatchName);
                cancellationTokens.Add(DefaultBatchName, provider);
            }

            public static CancellationTokenSourceProvider GetCancellationTokenSourceProvider(string name = null)
            {
                lock (CancellationTokenSourceProvider.collectionLock)
                {
                    if(string.IsNullOrWhiteSpace(name))
                        return CancellationTokenSourceProvider.cancellationTokens[DefaultBatchName];

                    // The check and the Add both run under collectionLock, so two callers asking
                    // for the same new name at once get the same provider.
                    if (!cancellationTokens.ContainsKey(name))
                        cancellationTokens.Add(name, new CancellationTokenSourceProvider(name));

                    return CancellationTokenSourceProvider.cancellationTokens[name];
                }
                
            }
            
            private CancellationTokenSourceProvider(string name)
            {
                this.batchName = name;
                this.tokenSource = new CancellationTokenSource();
            }

            public void Cancel()
            {
                Tester.log.InfoFormat("{0} {1} Cancel Requested - tokenSource.IsCancellationRequested {2} tokenSource.Token.CanBeCanceled {3}",
                    Globals.ServerName, this.batchName, this.tokenSource.IsCancellationRequested, this.tokenSource.Token.CanBeCanceled);

                lock (this.tokenLock)
                {
                    // Cancels only once. CancellationTokenSource.Cancel runs registered callbacks
                    // synchronously, and their exceptions propagate to CancelNamedBatch.
                    if (!this.CancelRequested
                        && this.tokenSource.Token.CanBeCanceled)
                        this.tokenSource.Cancel();
                }
            }

            public void Reset()
            {
                Tester.log.InfoFormat("{0} {1} Reset Cancellation Token", Globals.ServerName, this.batchName);

                lock (this.tokenLock)
                {
                    // An uncancelled source is kept, so NewBatch on a live batch leaves running
                    // scenarios untouched. After a cancel, the old source is disposed and
                    // replaced; tokens already handed out stay cancelled, and only later
                    // TakeCancellationToken calls get the new token.
                    if (this.tokenSource.IsCancellationRequested)
                    {
                        using (this.tokenSource)
                            this.tokenSource = new CancellationTokenSource();
                    }
                }
            }

            public CancellationToken TakeCancellationToken()
            {
                lock (this.tokenLock)
                {
                    // Counting and reading the source under tokenLock keeps them consistent with a
                    // concurrent Reset.
                    Interlocked.Increment(ref this.tokenHolders);
                    Tester.log.InfoFormat("{0} {1} TakeCancellationToken() Token Holders {2}", Globals.ServerName, this.batchName, this.tokenHolders);
                    return this.tokenSource.Token;
                }
            }

            public void ReturnCancellationToken()
            {
                lock (this.tokenLock)
                {
                    // Expected once per TakeCancellationToken; Run's chain calls it in a
                    // continuation that runs even when the scenario faults.
                    Interlocked.Decrement(ref this.tokenHolders);
                    Tester.log.InfoFormat("{0} {1} ReturnCancellationToken() Token Holders {2}", Globals.ServerName, this.batchName, this.tokenHolders);
                }
            }

            public bool CancelRequested { get { return this.tokenSource.Token.IsCancellationRequested; } }

            public int TokenHolders { get { return Thread.VolatileRead(ref this.tokenHolders); } }
        }

        [WebMethod]
        public StatusInfo Run(ExecutionParametersWrapper parameters)
        {
            // LoadTestGroupUId names the batch; a null or blank value selects the default batch.
            CancellationTokenSourceProvider cancellationTokenSourceProvider = CancellationTokenSourceProvider.GetCancellationTokenSourceProvider(parameters.LoadTestGroupUId);

            var info = new StatusInfo() { Backlog = cancellationTokenSourceProvider.TokenHolders, Scenario = parameters.Scenario };

            // A batch that is cancelled and not yet reset rejects new runs before any metric row
            // is written, so TaskId and WasQueued stay null.
            if (cancellationTokenSourceProvider.CancelRequested)
            {
                info.Message = "Cancellation in progress -> aborting " + parameters.Scenario;
                log.InfoFormat("Cancellation in progress -> aborting " + parameters.Scenario);
                return info;
            }

            // Inserts a metric row for the scenario and this server's IP and reads back its
            // identity. Single quotes in the scenario name are doubled for the SQL literal, e.g.
            // O'Hare becomes O''Hare.
            long sqlId = DbUtil.GetFromDb<long>(string.Format(sqlCreateMetric, (parameters.Scenario ?? string.Empty).Replace("'", "''"), Globals.ServerIp), CommandType.Text, 30);
            info.TaskId = sqlId;
            
            try
            {
                // Every continuation uses default options, so it runs whether its antecedent
                // succeeded or faulted. The end time, token return and backlog decrement therefore
                // happen even when the scenario throws. In the end-time step, t.Exception is the
                // scenario step's AggregateException, and its text is stored with quotes doubled.
                // The scenario step is LongRunning, so it gets a dedicated thread rather than
                // holding a pool thread.
                Task.Factory.StartNew(() => Interlocked.Increment(ref backLog))
                    .ContinueWith(t => DbUtil.ExecuteScript(sqlUpdateStartTime + sqlId, CommandType.Text, 30))
                    .ContinueWith(t => { runScenario(parameters, info, cancellationTokenSourceProvider.TakeCancellationToken()); }, TaskContinuationOptions.LongRunning)
                    .ContinueWith(t => DbUtil.ExecuteScript(string.Format(sqlUpdateEndTime, t.Exception == null ? string.Empty : t.Exception.ToString().Replace("'", "''"), sqlId), CommandType.Text, 30))
                    .ContinueWith(t => cancellationTokenSourceProvider.ReturnCancellationToken())
                    .ContinueWith(t => Interlocked.Decrement(ref backLog));

                // This only means the chain was scheduled; the scenario's outcome goes to the
                // metric row, not into this reply.
                info.WasQueued = true;
            }
            catch (Exception e)
            {
                log.Error(string.Format("{0}: Cannot enqueue {1}", Globals.ServerName, parameters.Scenario), e);
                info.Message = e.Message;
                info.WasQueued = false;
            }

            return info;
        }

        /// <summary>
        /// Runs the scenario and, if its Run threw and retryOnException is true, retries up to
        /// retryOnExceptionTimes more times (default 1). For example, with retryOnExceptionTimes=2
        /// and every attempt throwing, the scenario runs three times. The last exception is then
        /// rethrown with its original stack trace, faulting the task so Run's chain records it.
        /// </summary>
        private static void runScenario(ExecutionParametersWrapper parameters, StatusInfo info, CancellationToken token)
        {
            // An unknown name is reported only in info; the task completes normally, so the metric
            // row's Exception is empty.
            if (!Global.Runnables.ContainsKey(parameters.Scenario))
            {
                log.Error("Unknown scenario " + parameters.Scenario);
                info.Message = "Unknown scenario " + parameters.Scenario; 
                return;
            }

            Exception error;
            if (!runScenarioInternal(parameters, token, info, parameters.Scenario, out error) && parameters.Configuration.ContainsKey("retryOnException") && Convert.ToBoolean(parameters.Configuration.GetValue("retryOnException")))
            {
                var times = parameters.Configuration.ContainsKey("retryOnExceptionTimes") ? Convert.ToInt32(parameters.Configuration.GetValue("retryOnExceptionTimes")) : 1;
                for (var i = 0; i < times; i++)
                {
                    log.InfoFormat("{0}: Retrying scenario {1}", Globals.ServerName, parameters.Scenario);
                    if (runScenarioInternal(parameters, token, info, parameters.Scenario, out error))
                        return;
                }
            }

            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Returns false only when runnable.Run throws, and passes that exception out. Each attempt
        /// creates a fresh instance and disposes it in finally if it implements IDisposable.
        /// Instantiation and configuration failures return true and are not retried. An exception
        /// thrown by Configure is not caught here and faults the task.
        /// </summary>
        private static bool runScenarioInternal(ExecutionParametersWrapper parameters, CancellationToken token, StatusInfo info, string scenarioName, out Exception error)
        {
            IRunnable runnable = null;
            error = null;
            try
            {
                try
                {
                    runnable = (IRunnable)Activator.CreateInstance(Global.Runnables[scenarioName]);
                }
                catch (Exception e)
                {
                    log.Error(string.Format("{0}: Error instantiating {1}", Globals.ServerName, scenarioName), e);
                    info.Message = e.ToString();
                }

                // runnable is null only when instantiation failed; the else branch then overwrites
                // the exception text stored above with "Unknown scenario".
                if (runnable != null)
                {
                    if (runnable.Configure(parameters.Configuration))
                    {
                        try
                        {
                            log.InfoFormat("{0}: {1} Starting scenario {2}", Globals.ServerName, Globals.ServerIp, parameters.Scenario);
                            runnable.Run(token);
                        }
                        catch (Exception e)
                        {
                            log.Error(string.Format("{0}: {1} Exception running {2}", Globals.ServerName, Globals.ServerIp, parameters.Scenario), e);
                            error = e;
                            return false;
                        }
                    }
                    else
                    {
                        log.Error("Error in configuration for scenario " + parameters.Scenario);
                        info.Message = "error in configuration for scenario " + parameters.Scenario;
                    }
                }
                else
                {
                    log.Error("Unknown scenario " + parameters.Scenario);
                    info.Message = "Unknown scenario " + parameters.Scenario;
                }
            }
            finally
            {
                var disposable = runnable as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }

            return true;
        }

        [WebMethod]
        public StatusInfo GetBatchStatus()
        {
            return this.GetNamedBatchStatus(null);
        }

        [WebMethod]
        public StatusInfo GetNamedBatchStatus(string name)
        {
            // Backlog here counts runs that have taken this batch's token and not yet returned it.
            return new StatusInfo { Backlog = Tester.CancellationTokenSourceProvider.GetCancellationTokenSourceProvider(name).TokenHolders, Scenario = "GetNamedBatchStatus" };
        }

        [WebMethod]
        public StatusInfo CancelBatch()
        {
            return this.CancelNamedBatch(null);
        }

        [WebMethod]
        public StatusInfo NewBatch()
        {
            return this.NewNamedBatch(null);
        }

        [WebMethod]
        public StatusInfo CancelNamedBatch(string name)
        {
            var status = new StatusInfo { Backlog = backLog, Scenario = "CancelBatch" };

            // GetCancellationTokenSourceProvider creates the batch if the name is new, so
            // cancelling an unknown name registers a fresh batch and cancels it.
            if (Tester.CancellationTokenSourceProvider.GetCancellationTokenSourceProvider(name).CancelRequested)
            {
                status.Message = "Cancellation already in progress...";
                log.InfoFormat("Cancellation already in progress...");
            }
            else
            {
                log.Warn("Cancellation requested");

                try
                {
                    Tester.CancellationTokenSourceProvider.GetCancellationTokenSourceProvider(name).Cancel();
                    log.InfoFormat("Cancellation initiated...");
                    status.Message = "Cancellation initiated...";
                }
                catch (Exception e)
                {
                    // The source is already marked cancelled when a callback throws, so the batch
                    // stays cancelled.
                    log.Error("Cancellation callbacks reported the below:", e);
                    status.Message = e.Message;
                }
            }

            return status;
        }

        [WebMethod]
        public StatusInfo NewNamedBatch(string name)
        {
            log.InfoFormat("New Batch...");

            Tester.CancellationTokenSourceProvider.GetCancellationTokenSourceProvider(name).Reset();

            return new StatusInfo
            {
                Message = "New batch created",
                Scenario = "NewBatch -> " + (string.IsNullOrWhiteSpace(name) ? "default" : name)
            };
        }

        [WebMethod]
        public StatusInfo SayHello()
        {
            log.InfoFormat("{0} - {1} - Says Hello", Globals.ServerName, Globals.ServerIp);

            Globals.NotifyReInitialise();

            return new StatusInfo { Message = string.Format("{0} - {1} - Says Hello", Globals.ServerName, Globals.ServerIp) };
        }

        [WebMethod]
        public void SetScreenshotLevel(ScreenshotLevel level)
        {
            log.InfoFormat("{0} - {1} - Setting screenshot level {2}", Globals.ServerName, Globals.ServerIp, level);
            Screenshots.SetLevel(level);
        }
    }

    /// <summary>
    /// Reply returned by every Tester method; the constructors stamp the current UTC time and this
    /// server's IP.
    /// </summary>
    public class StatusInfo
    {
        /// <summary>
        /// The cast selects the string overload, because a bare null would be ambiguous with the
        /// ExecutionParametersWrapper constructor.
        /// </summary>
        public StatusInfo()
            : this((string)null)
        {
        }

        public StatusInfo(ExecutionParametersWrapper parameters)
            : this()
        {
            this.Scenario = parameters.Scenario;
            this.RequestTime = parameters.RequestTime;
        }

        public StatusInfo(string message = null)
        {
            this.LocalTime = DateTime.UtcNow;
            this.LocalIpAddress = Globals.ServerIp;
            this.Message = message;
        }

        public string LocalIpAddress { get; set; }

        public DateTime LocalTime { get; set; }

        public DateTime RequestTime { get; set; }

        public bool RequestTimeSpecified { get; set; }

        public string Message { get; set; }

        public string Scenario { get; set; }

        public long? TaskId { get; set; }

        public bool? WasQueued { get; set; }

        public int Backlog { get; set; }
    }

    /// <summary>
    /// Request for one scenario run. LoadTestGroupUId chooses the batch, and Configuration is
    /// passed to the scenario's Configure and also read for the retry settings.
    /// </summary>
    public class ExecutionParametersWrapper
    {
        public DateTime RequestTime { get; set; }
        public string LoadTestGroupUId { get; set; }
        public string Scenario { get; set; }
        public NameValue[] Configuration { get; set; }
    }
}
