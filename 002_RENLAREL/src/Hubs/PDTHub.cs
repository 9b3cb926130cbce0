/*
 * Tracks which signed-in users are working on the same planning context and pushes the current
 * user list to everyone in that context's SignalR group. Two static collections hold the state
 * because hub instances last only one call: the live connection ids, and, for each group, its
 * users with the connection that first added them. Connect and disconnect update the live set and
 * then prune users whose connection is gone, notifying their groups. AddUserToPDTGroup and
 * RemoveUserFromPDTGroup change one group and broadcast its new username list, and their errors
 * are logged rather than returned to the caller.
 */
using Microsoft.AspNetCore.SignalR;
using RENLAREL.Models.Hubs;
using RENLAREL.Models.Planning;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Hubs
{
    /// <summary>
    /// PDT hub class to handle PDT connections
    /// </summary>
    public class PDTHub : Hub<IPDTHub>
    {
        /// <summary>
        /// Maps a group name to its users; an entry is dropped once its last user is pruned.
        /// </summary>
        private static readonly Dictionary<string, HashSet<PDTHubUser>> allPDTUsers = new();
        private static readonly HashSet<string> allConnections = new();

        /// <summary>
        /// When server receives the connection
        /// </summary>
        public override Task OnConnectedAsync()
        {
            try
            {
                // The set is updated before cleanup because cleanup treats any user whose
                // connection id is absent here as gone.
                allConnections.Add(Context.ConnectionId);
                CleanUpInactiveUsers(allConnections);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PDTHub OnConnectedAsync error");
            }

            return base.OnConnectedAsync();
        }

        /// <summary>
        /// When server receives the disconnection
        /// </summary>
        public override Task OnDisconnectedAsync(Exception exception)
        {
            try
            {
                allConnections.Remove(Context.ConnectionId);
                CleanUpInactiveUsers(allConnections);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PDTHub OnDisconnectedAsync error");
            }

            return base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Add user to the PDT group
        /// </summary>
        public async Task AddUserToPDTGroup(PlanningContext productContext)
        {
            string? username;

            try
            {
                username = Context.User.Identity.Name;
                var group = GetPDTGroupName(productContext);

                await Groups.AddToGroupAsync(Context.ConnectionId, group);

                // Creates the user set only the first time this group is seen; an existing set is
                // kept.
                allPDTUsers.TryAdd(group, new HashSet<PDTHubUser>());

                var groupUsers = allPDTUsers[group];

                // Usernames compare case-insensitively, so a user who opens a second connection
                // keeps the first entry and its connection id.
                if (!groupUsers.Any(user => PDTHubUserEquals(user, username)))
                {
                    groupUsers.Add(new PDTHubUser(username, Context.ConnectionId));
                }

                var usernames = GetUsernameListFromGroupUsers(groupUsers);

                await Clients.Group(group).UserAddedToPDT(usernames);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PDTHub AddUserToPDTGroup error");
            }
        }

        /// <summary>
        /// Remove user from the PDT group
        /// </summary>
        public async Task RemoveUserFromPDTGroup(PlanningContext productContext)
        {
            string username;

            try
            {
                username = Context.User.Identity.Name;
                var group = GetPDTGroupName(productContext);
                await Groups.RemoveFromGroupAsync(Context.ConnectionId, group);

                // If nobody was ever tracked for this group, there is no list to broadcast.
                if (!allPDTUsers.TryGetValue(group, out var groupUsers))
                {
                    return;
                }

                // Removes every entry with this username, whichever connection added it.
                var usersToRemove = groupUsers.Where(user => PDTHubUserEquals(user, username)).ToList();

                foreach (var user in usersToRemove)
                {
                    groupUsers.Remove(user);
                }

                var usernames = GetUsernameListFromGroupUsers(groupUsers);

                await Clients.Group(group).UserRemovedFromPDT(usernames);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PDTHub RemoveUserFromPDTGroup error");
            }
        }

        private void CleanUpInactiveUsers(HashSet<string> allConnections)
        {
            foreach (var (pdtGroup, pdtGroupUsers) in allPDTUsers)
            {
                var usersRemoved = false;

                foreach (var user in pdtGroupUsers)
                {
                    // A user counts as inactive when no live connection id equals theirs, ignoring
                    // case.
                    var userInactive = !allConnections.Any(connectionId => user.ConnectionId.Equals(connectionId, StringComparison.OrdinalIgnoreCase));

                    if (userInactive)
                    {
                        pdtGroupUsers.Remove(user);
                        usersRemoved = true;
                    }
                }

                if (usersRemoved)
                {
                    var usernames = GetUsernameListFromGroupUsers(pdtGroupUsers);

                    Clients.Group(pdtGroup).UserRemovedFromPDT(usernames);
                }

                // Empty groups are dropped, so the dictionary holds only contexts that still have
                // tracked users.
                if (!pdtGroupUsers.Any())
                {
                    allPDTUsers.Remove(pdtGroup);
                }
            }
        }

        public string GetPDTGroupName(PlanningContext productContext)
        {
            // Example: server A, cluster B, factory F, line L and product P give the group name
            // A/B/F/L/P.
            return $"{productContext.Server}/{productContext.Cluster}/{productContext.Factory}/{productContext.ProductLine}/{productContext.Product}";
        }

        private bool PDTHubUserEquals(PDTHubUser user, string username)
        {
            return user.Username.Equals(username, StringComparison.OrdinalIgnoreCase);
        }

        private HashSet<string> GetUsernameListFromGroupUsers(HashSet<PDTHubUser> groupUsers)
        {
            // Names are ordered case-insensitively before being gathered into the set sent to
            // clients.
            return groupUsers.Select(u => u.Username).OrderBy(u => u, StringComparer.OrdinalIgnoreCase).ToHashSet();
        }
    }
}
