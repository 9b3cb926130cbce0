// Stand-in for the models of Azure.ResourceManager.ContainerInstance (not served): what a container group
// is made of, with only the members RENLAREL's Container step uses.
using System.Collections.Generic;
using Azure.Core;

namespace Azure.ResourceManager.ContainerInstance.Models
{
    public enum ContainerInstanceOperatingSystemType
    {
        Windows,
        Linux,
    }

    public enum ContainerGroupRestartPolicy
    {
        Always,
        OnFailure,
        Never,
    }

    public class ContainerInstanceContainer
    {
        public ContainerInstanceContainer(string name, string image, ContainerResourceRequirements resources)
        {
            this.Name = name;
            this.Image = image;
            this.Resources = resources;
        }

        public string Name { get; set; }

        public string Image { get; set; }

        public ContainerResourceRequirements Resources { get; set; }

        public IList<string> Command { get; } = new List<string>();

        public IList<ContainerVolumeMount> VolumeMounts { get; } = new List<ContainerVolumeMount>();

        /// <summary>What the service reports of the running container.</summary>
        public ContainerInstanceView InstanceView { get; internal set; }
    }

    public class ContainerResourceRequirements
    {
        public ContainerResourceRequirements(ContainerResourceRequestsContent requests)
        {
            this.Requests = requests;
        }

        public ContainerResourceRequestsContent Requests { get; set; }
    }

    public class ContainerResourceRequestsContent
    {
        public ContainerResourceRequestsContent(double memoryInGB, double cpu)
        {
            this.MemoryInGB = memoryInGB;
            this.Cpu = cpu;
        }

        public double MemoryInGB { get; set; }

        public double Cpu { get; set; }
    }

    public class ContainerInstanceView
    {
        internal ContainerInstanceView(ContainerState currentState)
        {
            this.CurrentState = currentState;
        }

        public ContainerState CurrentState { get; }
    }

    public class ContainerState
    {
        internal ContainerState(string state, int? exitCode, string detailStatus)
        {
            this.State = state;
            this.ExitCode = exitCode;
            this.DetailStatus = detailStatus;
        }

        public string State { get; }

        public int? ExitCode { get; }

        public string DetailStatus { get; }
    }

    public class ContainerVolumeMount
    {
        public ContainerVolumeMount(string name, string mountPath)
        {
            this.Name = name;
            this.MountPath = mountPath;
        }

        public string Name { get; set; }

        public string MountPath { get; set; }
    }

    public class ContainerVolume
    {
        public ContainerVolume(string name)
        {
            this.Name = name;
        }

        public string Name { get; set; }

        public ContainerInstanceAzureFileVolume AzureFile { get; set; }
    }

    public class ContainerInstanceAzureFileVolume
    {
        public ContainerInstanceAzureFileVolume(string shareName, string storageAccountName)
        {
            this.ShareName = shareName;
            this.StorageAccountName = storageAccountName;
        }

        public string ShareName { get; set; }

        public string StorageAccountName { get; set; }

        public string StorageAccountKey { get; set; }
    }

    public class ContainerGroupImageRegistryCredential
    {
        public ContainerGroupImageRegistryCredential(string server)
        {
            this.Server = server;
        }

        public string Server { get; set; }

        /// <summary>The resource id of the managed identity that pulls the image.</summary>
        public string Identity { get; set; }
    }

    public class ContainerGroupSubnetId
    {
        public ContainerGroupSubnetId(ResourceIdentifier id)
        {
            this.Id = id;
        }

        public ResourceIdentifier Id { get; set; }
    }

    public class ContainerLogs
    {
        internal ContainerLogs(string content)
        {
            this.Content = content;
        }

        public string Content { get; }
    }
}
