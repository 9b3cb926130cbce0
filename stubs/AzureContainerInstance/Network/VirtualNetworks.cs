// Stand-in for Azure.ResourceManager.Network (not served): a plain network service that holds no networks and
// resolves a virtual network and its subnet by name into their resource identifiers, as the Container step needs.
using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.ResourceManager.ContainerInstance;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.Network
{
    public static class NetworkExtensions
    {
        public static VirtualNetworkCollection GetVirtualNetworks(this ResourceGroupResource resourceGroupResource)
        {
            ArgumentNullException.ThrowIfNull(resourceGroupResource);
            return new VirtualNetworkCollection(resourceGroupResource.Id);
        }
    }

    public class VirtualNetworkCollection
    {
        private readonly ResourceIdentifier resourceGroupId;

        internal VirtualNetworkCollection(ResourceIdentifier resourceGroupId)
        {
            this.resourceGroupId = resourceGroupId;
        }

        public Task<Response<VirtualNetworkResource>> GetAsync(string virtualNetworkName, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(virtualNetworkName);
            cancellationToken.ThrowIfCancellationRequested();
            var id = this.resourceGroupId.AppendProviderResource("Microsoft.Network", "virtualNetworks", virtualNetworkName);
            return Task.FromResult(StandInResponse.FromValue(new VirtualNetworkResource(id)));
        }
    }

    public class VirtualNetworkResource
    {
        internal VirtualNetworkResource(ResourceIdentifier id)
        {
            this.Id = id;
        }

        public ResourceIdentifier Id { get; }

        public SubnetCollection GetSubnets() => new SubnetCollection(this.Id);
    }

    public class SubnetCollection
    {
        private readonly ResourceIdentifier virtualNetworkId;

        internal SubnetCollection(ResourceIdentifier virtualNetworkId)
        {
            this.virtualNetworkId = virtualNetworkId;
        }

        public Task<Response<SubnetResource>> GetAsync(string subnetName, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(subnetName);
            cancellationToken.ThrowIfCancellationRequested();
            var id = this.virtualNetworkId.AppendChildResource("subnets", subnetName);
            return Task.FromResult(StandInResponse.FromValue(new SubnetResource(id, new SubnetData(subnetName))));
        }
    }

    public class SubnetResource
    {
        internal SubnetResource(ResourceIdentifier id, SubnetData data)
        {
            this.Id = id;
            this.Data = data;
        }

        public ResourceIdentifier Id { get; }

        public SubnetData Data { get; }
    }

    public class SubnetData
    {
        internal SubnetData(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }
}
