/*
 * Keeps a process-wide cache of RemoteServer objects keyed by server id and mirrors it against the
 * server list the database returns. Sync adds entries for new ids and drops ids the database no
 * longer lists. GetServer looks in the cache first, runs Sync on a miss and tries once more, so
 * servers added after startup are found without a restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Service.Remoting
{
    internal static class RemoteServerManager
    {
        /// <summary>
        /// Every read and write locks on this dictionary itself. Entries for ids that stay listed
        /// are kept across Sync calls, so any state held by a RemoteServer survives a refresh.
        /// </summary>
        private static readonly Dictionary<int, RemoteServer> servers = new Dictionary<int, RemoteServer>();

        /// <summary>
        /// Updates the current list of servers with the serverlist in the database.
        /// </summary>
        public static void Sync()
        {
            Logger.Debug("Synchronizing active server list with database...");

            // The database query runs before the lock is taken, so other callers can still use the
            // cache while it executes.
            var dbServers = StoredProcs.Servers_GetServers()
                .Execute()
                .Servers
                .Select(s => s.Server_Id)
                .ToList();

            lock (servers)
            {
                foreach (var id in dbServers)
                {
                    if (!servers.ContainsKey(id))
                    {
                        Logger.Debug("Found new server (id {0})", id);
                        servers.Add(id, new RemoteServer(id));
                    }
                }

                // Any cached id missing from the fresh list is removed, for example a server
                // deleted from the database since the last sync.
                var invalidIds = servers.Keys.Except(dbServers).ToList();
                foreach (var id in invalidIds)
                {
                    Logger.Debug("Removing server (id {0})", id);
                    servers.Remove(id);
                }
            }
        }
        public static RemoteServer GetServer(int serverId)
        {
            lock (servers)
            {
                RemoteServer server;
                if (servers.TryGetValue(serverId, out server))
                    return server;
            }

            // The lock is released before this call because Sync takes the same lock itself.
            Sync();

            lock (servers)
            {
                RemoteServer server;
                if (servers.TryGetValue(serverId, out server))
                    return server;
            }

            throw new ArgumentException("Invalid server ID.");
        }
    }
}
