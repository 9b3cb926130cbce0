// Stand-in for Azure.ResourceManager.ContainerInstance (not served): a plain container-group service that keeps
// the groups in memory and reports their state. It starts nothing: no machine runs containers here, so every
// container of a new group reports the state "Failed" and a log line saying why.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.ResourceManager.ContainerInstance.Models;
using Azure.ResourceManager.Models;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.ContainerInstance
{
    public static class ContainerInstanceExtensions
    {
        public static ContainerGroupCollection GetContainerGroups(this ResourceGroupResource resourceGroupResource)
        {
            ArgumentNullException.ThrowIfNull(resourceGroupResource);
            return new ContainerGroupCollection(resourceGroupResource.Id);
        }
    }

    public class ContainerGroupData
    {
        public ContainerGroupData(AzureLocation location, IEnumerable<ContainerInstanceContainer> containers, ContainerInstanceOperatingSystemType osType)
        {
            ArgumentNullException.ThrowIfNull(containers);
            this.Location = location;
            this.Containers = containers.ToList();
            this.OSType = osType;
        }

        public AzureLocation Location { get; set; }

        public IList<ContainerInstanceContainer> Containers { get; }

        public ContainerInstanceOperatingSystemType OSType { get; set; }

        public ManagedServiceIdentity Identity { get; set; }

        public ContainerGroupRestartPolicy? RestartPolicy { get; set; }

        public IList<ContainerGroupImageRegistryCredential> ImageRegistryCredentials { get; } = new List<ContainerGroupImageRegistryCredential>();

        public IList<ContainerVolume> Volumes { get; } = new List<ContainerVolume>();

        public IList<ContainerGroupSubnetId> SubnetIds { get; } = new List<ContainerGroupSubnetId>();
    }

    /// <summary>
    /// The container groups of one resource group.
    /// </summary>
    public class ContainerGroupCollection
    {
        internal static readonly ConcurrentDictionary<string, ContainerGroupData> Groups = new(StringComparer.OrdinalIgnoreCase);

        private readonly ResourceIdentifier resourceGroupId;

        internal ContainerGroupCollection(ResourceIdentifier resourceGroupId)
        {
            this.resourceGroupId = resourceGroupId;
        }

        public Task<ArmOperation<ContainerGroupResource>> CreateOrUpdateAsync(
            WaitUntil waitUntil,
            string containerGroupName,
            ContainerGroupData data,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(containerGroupName);
            ArgumentNullException.ThrowIfNull(data);
            cancellationToken.ThrowIfCancellationRequested();

            var id = this.resourceGroupId.AppendProviderResource("Microsoft.ContainerInstance", "containerGroups", containerGroupName);
            foreach (var container in data.Containers)
            {
                container.InstanceView = new ContainerInstanceView(new ContainerState(
                    "Failed",
                    null,
                    $"Container '{container.Name}' was not started: this stand-in for Azure Container Instances runs no containers."));
            }

            bool created = true;
            Groups.AddOrUpdate(id.ToString(), data, (_, _) =>
            {
                created = false;
                return data;
            });

            var response = StandInResponse.FromValue(new ContainerGroupResource(id, data), created ? 201 : 200);
            return Task.FromResult<ArmOperation<ContainerGroupResource>>(new CompletedOperation<ContainerGroupResource>(response));
        }
    }

    /// <summary>
    /// One container group kept by the stand-in.
    /// </summary>
    public class ContainerGroupResource
    {
        internal ContainerGroupResource(ResourceIdentifier id, ContainerGroupData data)
        {
            this.Id = id;
            this.Data = data;
        }

        public ResourceIdentifier Id { get; }

        public ContainerGroupData Data { get; }

        public Task<Response<ContainerGroupResource>> GetAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var data = this.Find();
            return Task.FromResult(StandInResponse.FromValue(new ContainerGroupResource(this.Id, data)));
        }

        public Task<Response<ContainerLogs>> GetContainerLogsAsync(string containerName, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var container = this.Find().Containers.FirstOrDefault(c => c.Name == containerName)
                ?? throw StandInResponse.NotFound($"{this.Id}/containers/{containerName}");
            var state = container.InstanceView?.CurrentState;
            var content = state is null ? string.Empty : $"Error: {state.DetailStatus}";
            return Task.FromResult(StandInResponse.FromValue(new ContainerLogs(content)));
        }

        /// <summary>
        /// Stops the group: its containers end in the state "Terminated".
        /// </summary>
        public Task<Response> StopAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var container in this.Find().Containers)
            {
                var state = container.InstanceView?.CurrentState;
                container.InstanceView = new ContainerInstanceView(new ContainerState("Terminated", state?.ExitCode, state?.DetailStatus));
            }

            return Task.FromResult<Response>(new StandInResponse(204));
        }

        public Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool removed = ContainerGroupCollection.Groups.TryRemove(this.Id.ToString(), out _);
            return Task.FromResult<ArmOperation>(new CompletedOperation(new StandInResponse(removed ? 200 : 204)));
        }

        private ContainerGroupData Find()
        {
            return ContainerGroupCollection.Groups.TryGetValue(this.Id.ToString(), out var data)
                ? data
                : throw StandInResponse.NotFound(this.Id.ToString());
        }
    }
}
