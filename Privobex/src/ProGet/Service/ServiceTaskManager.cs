/*
 * Starts and stops the service's background task runners, with an optional precondition that is
 * retried before anything starts. Start creates either a failover detection runner (high
 * availability mode) or a heartbeat runner. It then imports a bundled license list into the
 * database and starts every timed task, skipping those whose type is in FailoverTasks whenever the
 * failover runner exists. Stop signals the failover or heartbeat runner and all timed tasks to
 * stop, then clears IsRunning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.Service
{
    internal sealed class ServiceTaskManager
    {
        /// <summary>
        /// These runner types are skipped by Start in high availability mode. The match is by exact
        /// runtime type, so a subclass of a listed type is still started.
        /// </summary>
        public static readonly HashSet<Type> FailoverTasks = new HashSet<Type>
        {
            typeof(DropPathMonitorRunner),
            typeof(ScheduledTaskRunner),
            typeof(ExecutionDispatcherRunner),
            typeof(ConnectorHealthCheckRunner),
            typeof(FeedReplicationRunner),
            typeof(DockerUploadCleanupRunner),
            typeof(ConnectorCacheCheckRunner),
            typeof(MultipartUploadCleanupRunner),
            typeof(PackageContainerScannerRunner)
        };

        private readonly Privobex.TaskRunner[] timedTasks;
        private FailoverDetectionRunner failOverTask;
        private ServiceHeartbeatRunner heartbeatTask;

        public ServiceTaskManager(params Privobex.TaskRunner[] timedTasks)
        {
            if (timedTasks == null)
                throw new ArgumentNullException(nameof(timedTasks));

            // The array is copied so later changes to the caller's array cannot change which tasks
            // are started or stopped.
            this.timedTasks = (Privobex.TaskRunner[])timedTasks.Clone();
        }

        public bool IsRunning { get; private set; }
        public IEnumerable<Privobex.TaskRunner> TimedTasks => Array.AsReadOnly(this.timedTasks);

        /// <summary>
        /// retryCount counts retries after the first try, so the precondition runs at most
        /// retryCount + 1 times. For example, retryCount 2 with retryDelay 500 tries three times
        /// and sleeps 500 ms after each failure, including the last, before throwing. A null
        /// precondition skips both the check and the range validation.
        /// </summary>
        public void Start(Func<bool> precondition, int retryCount, int retryDelay)
        {
            if (precondition != null)
            {
                if (retryCount < 0)
                    throw new ArgumentOutOfRangeException(nameof(retryCount));
                if (retryDelay < 0)
                    throw new ArgumentOutOfRangeException(nameof(retryDelay));

                var success = false;

                for (int i = 0; i <= retryCount; i++)
                {
                    if (precondition())
                    {
                        success = true;
                        break;
                    }
                    else
                    {
                        Thread.Sleep(retryDelay);
                    }
                }

                if (!success)
                    throw new InvalidOperationException();
            }

            // Only one of failOverTask and heartbeatTask is set. The failover runner is given this
            // manager and is started only after the license import.
            if (ProGetConfig.Service.HighAvailabilityMode)
            {
                this.failOverTask = new FailoverDetectionRunner(this);
            }
            else
            {
                this.heartbeatTask = new ServiceHeartbeatRunner();
                this.heartbeatTask.StartDispatcher();
            }

            // License import runs before any timed task starts. Its errors are logged rather than
            // thrown, so Start continues past them.
            ImportLicenses();

            var tasksToStart = this.timedTasks.AsEnumerable();
            if (this.failOverTask != null)
            {
                tasksToStart = tasksToStart.Where(t => !FailoverTasks.Contains(t.GetType()));
                this.failOverTask.StartDispatcher();
            }

            foreach (var t in tasksToStart)
            {
                t.StartDispatcher();
            }

            this.IsRunning = true;
        }

        public void Stop()
        {
            // The null-conditional calls cover whichever runner was not created, and a Stop before
            // Start. The stop calls are not awaited, so IsRunning turns false without waiting for
            // the runners to finish.
            this.failOverTask?.StopDispatcherAsync();
            this.heartbeatTask?.StopDispatcherAsync();

            // Every timed task is signalled, including failover-filtered ones this manager never
            // started.
            foreach (var t in this.timedTasks)
            {
                t.StopDispatcherAsync();
            }

            this.IsRunning = false;
        }

        private static void ImportLicenses()
        {
            Logger.Debug("Reading standard license list...");

            XDocument licenseList;
            using (var stream = typeof(ProGetService).Assembly.GetManifestResourceStream("Privobex.ProGet.Service.LicenseList.xml"))
            {
                licenseList = XDocument.Load(stream);
            }

            Logger.Debug("Importing license list into database...");
            try
            {
                using (var context = new Context())
                {
                    context.BeginTransaction();
                    // Each license import has its own try, so a failing entry is logged and
                    // skipped while the others still commit in the same transaction.
                    foreach (var element in licenseList.Root.Elements("License"))
                    {
                        var licenseId = (string)element.Attribute("Id");
                        var title = (string)element.Attribute("Title");
                        // Url child elements are joined with commas. A license with none gives an
                        // empty string, which is passed through NullIf.
                        var urls = string.Join(",", from u in element.Elements("Url") select (string)u);
                        try
                        {
                            context.Licenses_ImportLicense(licenseId, title, urls.NullIf(string.Empty));
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(MessageLevel.Error, "Error importing " + licenseId + " license.", "License Importer", ex.ToString(), ex);
                        }
                    }
                    context.CommitTransaction();
                }
                Logger.Debug("License import complete.");
            }
            catch (Exception ex)
            {
                // This catches failures creating the context, beginning the transaction or
                // committing it.
                Logger.Log(MessageLevel.Error, "Error committing imported licenses.", "License Importer", ex.ToString(), ex);
            }
        }
    }
}
