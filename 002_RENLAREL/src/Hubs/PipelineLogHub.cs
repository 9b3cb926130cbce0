using Microsoft.AspNetCore.SignalR;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using Serilog;
using System.Collections.Concurrent;

namespace RENLAREL.Hubs
{
    public class PipelineLogHub : Hub<IPipelineLogHub>
    {
        /// <summary>
        /// Keyed by group name; a completed source means some tracked connection has joined that
        /// group, and WaitForClientConnection callers await it. Static, so the state persists
        /// across hub instances.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> ClientConnections = new();
        /// <summary>
        /// Maps each connection ID to the group it last joined through AddToPipelineLogGroup, so a
        /// disconnect can find its group.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> ConnectionGroups = new();

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            // The group's source is removed only when no other tracked connection still maps to
            // that group, so the next wait blocks again until a client rejoins.
            if (ConnectionGroups.TryRemove(Context.ConnectionId, out var groupName)
                && !ConnectionGroups.Values.Contains(groupName)
                && ClientConnections.TryRemove(groupName, out var tcs))
            {
                // Releases waiters with false if the source was still pending; if it was already
                // set to true, this does nothing.
                tcs.TrySetResult(false);
            }

            await base.OnDisconnectedAsync(exception);
        }

        public async Task PipelineLogPosted(ConnectionCredentials connectionCredentials, PipelineLog postedLog)
        {
            try
            {
                var group = GetPipelineLogGroupName(connectionCredentials.ServerName, connectionCredentials.ClusterName);

                // The poster joins the group before broadcasting, so it also receives its own log;
                // it is not recorded in ConnectionGroups, so its disconnect changes no wait state.
                await Groups.AddToGroupAsync(Context.ConnectionId, group);
                await Clients.Group(group).PipelineLogPosted(postedLog);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller's invocation still completes
                // normally.
                Log.Error(ex, "PipelineLogHub PipelineLogPosted error");
            }
        }

        public async Task PipelineStepLogPosted(ConnectionCredentials connectionCredentials, PipelineStepLog postedStepLog)
        {
            try
            {
                var group = GetPipelineLogGroupName(connectionCredentials.ServerName, connectionCredentials.ClusterName);

                await Groups.AddToGroupAsync(Context.ConnectionId, group);
                await Clients.Group(group).PipelineStepLogPosted(postedStepLog);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PipelineLogHub PipelineStepLogPosted error");
            }
        }

        public async Task AddToPipelineLogGroup(string server, string cluster)
        {
            var groupName = GetPipelineLogGroupName(server, cluster);

            await Groups.AddToGroupAsync(Context.ConnectionId, groupName);
            ConnectionGroups[Context.ConnectionId] = groupName;

            if (!ClientConnections.TryGetValue(groupName, out var tcs))
            {
                tcs = new TaskCompletionSource<bool>();
                ClientConnections[groupName] = tcs;
            }

            // Completes with true and releases any pending waiters; later joins for the same group
            // have no further effect.
            tcs.TrySetResult(true);
        }

        /// <summary>
        /// Waits for a client connection to be established.
        /// </summary>
        /// <param name="groupName">The name of the client group.</param>
        /// <returns>A task that completes when the client connection is established.</returns>
        public async Task WaitForClientConnection(string groupName)
        {
            // groupName must match the "server/cluster" form that GetPipelineLogGroupName builds,
            // e.g. "srv1" and "c1" give "srv1/c1".
            if (ClientConnections.TryGetValue(groupName, out var tcs))
            {
                await tcs.Task;
            }
            else
            {
                // With no source yet, the wait lasts until some client joins this group.
                tcs = new TaskCompletionSource<bool>();
                ClientConnections[groupName] = tcs;

                await tcs.Task;
            }
        }

        public string GetPipelineLogGroupName(string server, string cluster)
        {
            return $"{server}/{cluster}";
        }
    }
}
