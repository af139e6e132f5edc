/*
 * Checks, in parallel, every server the database lists by opening a remote PowerShell connection
 * to it, and runs under a throttle of 1000. Each check fetches the cached RemoteServer from
 * RemoteServerManager. If that server is already locked, the check reports it busy with the lock
 * reason. Otherwise it takes the lock, marks the server busy, tries to connect, records an OK or
 * faulted status and unlocks. A server that is still unknown after the manager resyncs is skipped.
 */
using System;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Remoting;
using Privobex.ProGet.Service.Remoting;

namespace Privobex.ProGet.Service
{
    /// <summary>
    /// Timed executer that checks whether the connections to the managed servers are healthy.
    /// </summary>
    internal sealed class ServerCheckerExecuter : TimedExecuterBase
    {
        protected override int Throttle
        {
            get { return 1000; }
        }
        protected override void Execute()
        {
            var remoteServers = StoredProcs.Servers_GetServers().Execute().Servers;
            Parallel.ForEach(
                remoteServers,
                server =>
                {
                    Logger.Debug("Checking status for server {0} (id {1})...", server.Server_Name, server.Server_Id);

                    RemoteServer remote;
                    try
                    {
                        remote = RemoteServerManager.GetServer(server.Server_Id);
                    }
                    catch (ArgumentException)
                    {
                        // GetServer throws ArgumentException when the id is still missing after
                        // its resync, for example a server deleted between the two database
                        // queries. That server is skipped silently for this round.
                        return;
                    }

                    if (remote.IsLocked)
                    {
                        Logger.Debug("Server {0} (id {1}) is locked (reason: {2})", server.Server_Name, server.Server_Id, remote.LockReason);
                        remote.UpdateStatus(RemoteServerStatus.GetBusyStatus(remote.LockReason));
                        return;
                    }

                    Logger.Debug("Locking server {0} (id {1}) for status check...", server.Server_Name, server.Server_Id);
                    // Lock can still fail here if another worker took the lock after the IsLocked
                    // test above; that case falls through to the else branch and only logs.
                    if (remote.Lock("Checking status", 0))
                    {
                        try
                        {
                            remote.UpdateStatus(RemoteServerStatus.GetBusyStatus(remote.LockReason));
                            try
                            {
                                // The cast uses ServerConnectionInfo's conversion from the
                                // database row, which decrypts the password. An error there is
                                // caught below and recorded as a faulted status, just like a
                                // failed connection.
                                using (var conn = new RemoteServerConnection((ServerConnectionInfo)server))
                                {
                                    conn.Connect();
                                }

                                remote.UpdateStatus(RemoteServerStatus.GetOKStatus());

                                Logger.Debug("Server {0} (id {1}) status is OK", server.Server_Name, server.Server_Id);
                            }
                            catch (Exception ex)
                            {
                                remote.UpdateStatus(RemoteServerStatus.GetFaultedStatus(ex));

                                Logger.Debug("Server {0} (id {1}) status is FAULTED: {2}", server.Server_Name, server.Server_Id, ex);
                            }
                        }
                        finally
                        {
                            try
                            {
                                // Errors from Unlock are swallowed so the final log line still
                                // runs and the exception does not escape the Parallel.ForEach
                                // body.
                                remote.Unlock();
                            }
                            catch
                            {
                            }

                            Logger.Debug("Status check for server {0} (id {1}) finished; server unlocked", server.Server_Name, server.Server_Id);
                        }
                    }
                    else
                    {
                        Logger.Debug("Server {0} (id {1}) is already locked; skipping status check", server.Server_Name, server.Server_Id);
                    }
                }
            );
        }
    }
}
