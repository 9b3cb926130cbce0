/*
 * Runs one pipeline step as a one-shot Linux container in Azure Container Instances and reports
 * whether it succeeded. StartStep runs the base start, validates the step details against a
 * payload from the validation service, then calls DeployContainer. DeployContainer builds the
 * container group (image from the registry server, an Azure Files volume from a resolved storage
 * data source, a user-assigned identity and an optional subnet), creates it and polls until the
 * container ends. While polling, new log lines are posted to the step log and scanned for error
 * keywords. Two instance flags record keyword hits and run failures, and StartStep turns them into
 * "Error" or "Success"; a created group is always stopped and deleted afterwards.
 */
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.ContainerInstance;
using Azure.ResourceManager.ContainerInstance.Models;
using Azure.ResourceManager.Models;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Resources;
using RENLAREL.Exceptions;
using RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;
using RENLAREL.Validators.Integration.StepDetails;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Validators;

namespace RENLAREL.Services.Integration.Pipelines
{
    /// <summary>
    /// Holds per-run state in instance fields (log flags and the last log snapshot), so one
    /// instance tracks the state of a single container run across polls.
    /// </summary>
    public class ContainerStepService
        : PipelineStepServiceBase<ContainerStepDetails>
    {
        private readonly IDataSourceResolver _dataSourceResolver;
        private readonly IDataSourceService _dataSourceService;
        private readonly IPipelineValidationService _pipelineValidationService;
        /// <summary>
        /// Set to true by the log-content check as soon as any new log chunk contains an error
        /// keyword; it only ever moves from false to true in this class.
        /// </summary>
        private bool _logsContainedErrorKeywords;
        /// <summary>
        /// Set when the polled container is missing, reports Failed, or ends with a non-zero exit
        /// code.
        /// </summary>
        private bool _containerRunFailed;
        /// <summary>
        /// Path inside the container where the Azure Files volume is mounted.
        /// </summary>
        private const string VolumeMountPath = "/mnt/storage/";
        /// <summary>
        /// Matched as substrings ignoring case, so "ERROR:" or "Rollback done" both count as error
        /// output.
        /// </summary>
        private readonly string[] _errorKeywords = ["error", "rollback"];
        /// <summary>
        /// Full log text from the previous poll, used to work out which lines are new.
        /// </summary>
        private string _previousLogs = string.Empty;

        public ContainerStepService(
            IDataSourceResolver dataSourceResolver,
            IDataSourceService dataSourceService,
            IPipelineLogService pipelineLogService,
            IPipelineStepLogService pipelineStepLogService,
            IUserPreferenceService userPreferenceService,
            IPipelineValidationService pipelineValidationService)
            : base(
                pipelineLogService,
                pipelineStepLogService,
                userPreferenceService)
        {
            _dataSourceResolver = dataSourceResolver;
            _dataSourceService = dataSourceService;
            _pipelineValidationService = pipelineValidationService;
        }

        /// <summary>
        /// Builds the result through the base class first, so _stepDetails is read only after
        /// base.StartStep has run. Validation failures throw before any Azure call is made.
        /// </summary>
        public override async Task<PipelineExecutionResult>
            StartStep(
                PipelineStep step,
                ConnectionCredentials connectionCredentials,
                string executionID,
                CancellationTokenSource cancellationTokenSource)
        {
            var result = await base
                .StartStep(
                    step,
                    connectionCredentials,
                    executionID,
                    cancellationTokenSource);

            var validationPayload = await _pipelineValidationService
                .GetValidationPayload(connectionCredentials);

            ValidateStepDetails(
                step,
                _stepDetails,
                validationPayload);

            await DeployContainer();

            // A run that exits cleanly still reports "Error" if its output contained an error
            // keyword.
            result.ExecutionStatus = _logsContainedErrorKeywords || _containerRunFailed ? "Error"
                                                                 : "Success";
            return result;
        }

        /// <summary>
        /// Throws RenlarelException when the details are null or ContainerStepValidator rejects the
        /// step; the full validator message becomes the exception text.
        /// </summary>
        private static void ValidateStepDetails(
            PipelineStep step,
            ContainerStepDetails? stepDetails,
            ValidationPayload payload)
        {
            ArgumentNullException.ThrowIfNull(step);

            if (stepDetails == null)
            {
                var msg = $"Empty step details in the process step {step.StepName}";

                throw new RenlarelException(msg);
            }

            var validator = new ContainerStepValidator(payload);
            var result = validator.Validate(step);

            if (!result.IsValid)
            {
                throw new RenlarelException(result.GetFullMessage());
            }
        }

        /// <summary>
        /// Public, but it reads _stepDetails, _cancellationTokenSource and _connectionCredentials,
        /// so it depends on StartStep's setup having run first.
        /// </summary>
        public async Task DeployContainer()
        {
            ContainerGroupResource? containerGroup = null;

            var resourceGroupName = _stepDetails.ResourceGroupName;
            var containerGroupName = _stepDetails.ContainerConfig.ContainerGroupName;
            var acrServer = _stepDetails.ContainerConfig.AzureContainerRegistryServer;
            var containerName = _stepDetails.ContainerConfig.ContainerName;

            try
            {
                // Interactive credentials are excluded, so authentication must come from the
                // environment, a managed identity or other non-interactive sources.
                var credential = new DefaultAzureCredential(includeInteractiveCredentials: false);

                var armClient = new ArmClient(credential);

                // The target subscription is the credential's default one; the step details do not
                // choose a subscription.
                var subscription = await armClient.GetDefaultSubscriptionAsync(_cancellationTokenSource.Token);

                var subscriptionId = subscription.Id.SubscriptionId;

                // The identity is expected to live in the same resource group as the container
                // group.
                var umiResourceId = GetUserManagedIdentityResourceId(subscriptionId!, _stepDetails);

                // The resource group must already exist; the lookup does not create it.
                var resourceGroup = await EnsureResourceGroupAsync(subscription, resourceGroupName!);

                var resourceGroupLocation = resourceGroup.Data.Location;

                var subnet = await GetSubnetAsync(subscription, resourceGroupName!, _stepDetails.NetworkSettings);

                await PostPipelineStepLog(
                    $"Deploying '{containerGroupName}' container group...",
                    PipelineStepLogLevel.INFO);

                var container = GetContainerInstanceContainer(
                    _stepDetails,
                    acrServer,
                    containerName!);

                var containerGroupData = await GetContainerGroupData(
                    _stepDetails,
                    container,
                    resourceGroupLocation,
                    acrServer,
                    umiResourceId,
                    subnet);

                // WaitUntil.Completed makes this await the end of provisioning, so the group
                // exists before polling starts.
                var containerGroupOperation = await resourceGroup.GetContainerGroups().CreateOrUpdateAsync(
                    WaitUntil.Completed,
                    containerGroupName,
                    containerGroupData,
                    _cancellationTokenSource.Token);

                await PostPipelineStepLog(
                    $"'{containerGroupName}' container group deployed successfully.",
                    PipelineStepLogLevel.INFO);

                // Assigned only after creation succeeds, so the finally block cleans up only a
                // group that was actually created.
                containerGroup = containerGroupOperation.Value;

                await WaitForContainerCompletion(containerGroup, containerName!);
            }
            finally
            {
                // If any step before creation throws, containerGroup stays null and no cleanup
                // runs; the exception still reaches StartStep.
                if (containerGroup != null)
                {
                    try
                    {
                        // CancellationToken.None lets cleanup run even when the run's token has
                        // been cancelled.
                        await containerGroup.StopAsync(CancellationToken.None);

                        await PostPipelineStepLog(
                            $"Container group '{containerGroupName}' has been stopped",
                            PipelineStepLogLevel.INFO);
                    }
                    finally
                    {
                        // Deletion sits in an inner finally, so the group is still removed when
                        // StopAsync throws.
                        await containerGroup.DeleteAsync(
                            WaitUntil.Completed,
                            CancellationToken.None);

                        await PostPipelineStepLog(
                            $"Container group '{containerGroupName}' has been removed from the resource group '{resourceGroupName}'",
                            PipelineStepLogLevel.INFO);
                    }
                }
            }
        }

        private async Task<ResourceGroupResource> EnsureResourceGroupAsync(
            SubscriptionResource subscription,
            string resourceGroupName)
        {
            var resourceGroupCollection = subscription.GetResourceGroups();
            ResourceGroupResource resourceGroup;

            try
            {
                // A missing group surfaces as RequestFailedException with status 404, which is
                // rethrown to the caller.
                var existingGroupResponse = await resourceGroupCollection.GetAsync(resourceGroupName);

                resourceGroup = existingGroupResponse.Value;
            }
            catch (Azure.RequestFailedException ex) when (ex.Status == 404)
            {
                throw;
            }

            return resourceGroup;
        }

        /// <summary>
        /// Returns null when either the VNet or the subnet name is blank, in which case the group
        /// is created without a subnet.
        /// </summary>
        private async Task<SubnetResource?> GetSubnetAsync(
            SubscriptionResource subscription,
            string resourceGroup,
            AzureContainerNetworkSettings network)
        {
            var virtualNetwork = network.VNetName;
            var subnet = network.SubnetName;

            if (string.IsNullOrWhiteSpace(virtualNetwork) || string.IsNullOrWhiteSpace(subnet))
            {
                return null;
            }

            await PostPipelineStepLog(
                "Fetching subnet resource...",
                PipelineStepLogLevel.DEBUG);

            // The VNet is looked up in the same resource group as the container group; a missing
            // VNet or subnet throws from GetAsync.
            var rgResponse = await subscription.GetResourceGroups().GetAsync(resourceGroup);

            var vnets = rgResponse.Value.GetVirtualNetworks();

            var vnetResponse = await vnets.GetAsync(virtualNetwork);

            var subnetResponse = await vnetResponse.Value.GetSubnets().GetAsync(subnet);

            await PostPipelineStepLog(
                $"Subnet resource fetched successfully | SubnetName: '{subnetResponse.Value.Data.Name}' | SubnetId: '{subnetResponse.Value.Id}'",
                PipelineStepLogLevel.DEBUG);

            return subnetResponse.Value;
        }

        private static ContainerInstanceContainer GetContainerInstanceContainer(
            ContainerStepDetails stepDetails,
            string acrServer,
            string containerName)
        {
            // Example: server "myreg.azurecr.io" and image "etl:1.0" give
            // "myreg.azurecr.io/etl:1.0".
            var imageName = $"{acrServer}/{stepDetails.ContainerConfig.ImageName}";
            var cpu = stepDetails.ContainerConfig.NumberOfProcessors;
            var memory = stepDetails.ContainerConfig.MemoryInGB;
            // Commas separate the command's arguments, e.g. "python,run.py,--full" becomes three
            // entries; spaces inside an entry are kept.
            var command = stepDetails.ContainerConfig.StartupCommand.Split(',');
            var volumeName = stepDetails.TargetStorage.VolumeName;

            // Only resource requests are set, memory in GB and CPU count, with no limits.
            var containerResource = new ContainerResourceRequirements(
                new ContainerResourceRequestsContent(memory, cpu));

            // The mount refers to the volume by name, so it must match the ContainerVolume created
            // in GetContainerGroupData from the same VolumeName.
            ContainerInstanceContainer container = new(containerName, imageName, containerResource)
            {
                VolumeMounts =
                {
                    new ContainerVolumeMount(volumeName, VolumeMountPath)
                }
            };

            foreach (var command_line in command)
            {
                container.Command.Add(command_line);
            }

            return container;
        }

        /// <summary>
        /// Resolves the storage data source to get the account name and key for the Azure Files
        /// volume, then assembles the group definition.
        /// </summary>
        private async Task<ContainerGroupData> GetContainerGroupData(
            ContainerStepDetails stepDetails,
            ContainerInstanceContainer container,
            AzureLocation location,
            string acrServer,
            string umiResourceId,
            SubnetResource? subnet)
        {
            var dataSource = await _dataSourceService.GetDataSource(
                _connectionCredentials,
                stepDetails.TargetStorage.AzureStorageDataSourceId);

            var resolvedDataSource = await _dataSourceResolver
                .ResolveDataSource(
                    _connectionCredentials,
                    dataSource);

            // A direct cast, so a resolved data source that is not an AzureStorageDataSource
            // throws InvalidCastException.
            AzureStorageDataSource ds = (AzureStorageDataSource)resolvedDataSource;

            var storageAccountName = ds.StorageAccountName;
            var storageAccountKey = ds.StorageAccessKey;
            var volumeName = stepDetails.TargetStorage.VolumeName;
            var fileShareName = stepDetails.TargetStorage.ShareName;

            var volume = new ContainerVolume(volumeName)
            {
                AzureFile = new ContainerInstanceAzureFileVolume(fileShareName, storageAccountName)
                {
                    ShareName = fileShareName,
                    StorageAccountName = storageAccountName,
                    StorageAccountKey = storageAccountKey
                }
            };

            // Only the one container is placed in the group.
            var containerGroupData = new ContainerGroupData(
                location,
                containers: new[] { container },
                osType: ContainerInstanceOperatingSystemType.Linux)
            {
                // The same user-assigned identity is attached to the group and used for pulling
                // from the registry, so it needs pull rights on that registry.
                Identity = new ManagedServiceIdentity(ManagedServiceIdentityType.UserAssigned)
                {
                    UserAssignedIdentities =
                    {
                        [new ResourceIdentifier(umiResourceId)] = new UserAssignedIdentity()
                    }
                },
                RestartPolicy = ContainerGroupRestartPolicy.Never,
                ImageRegistryCredentials = 
                {
                    new ContainerGroupImageRegistryCredential(acrServer)
                    {
                        Identity = umiResourceId
                    }
                },
                Volumes =
                {
                    volume
                }
            };

            // Subnet IDs are added only when GetSubnetAsync found a subnet.
            if (subnet is not null)
            {
                await PostPipelineStepLog(
                    $"Applying subnet with Id: {subnet.Id} to ContainerGroupData",
                    PipelineStepLogLevel.DEBUG);

                containerGroupData.SubnetIds.Add(new ContainerGroupSubnetId(subnet.Id));
            }

            return containerGroupData;
        }

        /// <summary>
        /// Example: subscription "abc", group "rg1" and identity "etl-id" give
        /// "/subscriptions/abc/resourceGroups/rg1/providers/Microsoft.ManagedIdentity/userAssignedIdentities/etl-id".
        /// </summary>
        private static String GetUserManagedIdentityResourceId(
            string subscriptionId,
            ContainerStepDetails stepDetails)
        {
            return $"/subscriptions/{subscriptionId}" +
                $"/resourceGroups/{stepDetails.ResourceGroupName}" +
                $"/providers/Microsoft.ManagedIdentity/userAssignedIdentities/{stepDetails.Authentication.ManagedIdentityName}";
        }

        /// <summary>
        /// Polls the group until the container succeeds, fails, terminates or reports a non-zero
        /// exit code; ends only by break or by an exception from the Azure calls.
        /// </summary>
        private async Task WaitForContainerCompletion(
            ContainerGroupResource containerGroup,
            string containerName)
        {
            while (true)
            {
                // Each pass re-reads the group so the container's instance view is current.
                containerGroup = (await containerGroup.GetAsync(_cancellationTokenSource.Token)).Value;

                var container = containerGroup.Data.Containers
                    .FirstOrDefault(c => c.Name == containerName);

                if (container == null)
                {
                    await PostPipelineStepLog(
                        $"Container '{containerName}' not found in the container group.",
                        PipelineStepLogLevel.ERROR);

                    _containerRunFailed = true;
                    break;
                }

                var containerState = container.InstanceView.CurrentState;

                if (containerState is not null)
                {
                    // Logs are fetched before the state checks, so output written just before the
                    // container ends is posted before the loop exits.
                    await FetchAndPostNewContainerLogsAsync(
                        containerGroup,
                        containerState,
                        containerName);

                    if (containerState.State == "Succeeded")
                    {
                        await PostPipelineStepLog(
                            $"Container '{containerName}' execution completed successfully.",
                            PipelineStepLogLevel.INFO);
                        break;
                    }

                    if (containerState.State == "Failed")
                    {
                        await PostPipelineStepLog(
                            $"Container '{containerName}' execution failed.",
                            PipelineStepLogLevel.ERROR);
                        _containerRunFailed = true;
                        break;
                    }

                    // A terminated container counts as failed only if its exit code is non-zero;
                    // exit code 0 or none is a success.
                    if (containerState.State == "Terminated")
                    {
                        await PostPipelineStepLog(
                            $"Container '{containerName}' execution terminated with ExitCode: {containerState.ExitCode}",
                            GetPipelineLogLevelBasedOnContainerState(containerState));
                        _containerRunFailed = GetPipelineLogLevelBasedOnContainerState(containerState) == PipelineStepLogLevel.ERROR;
                        break;
                    }

                    // Catches a non-zero exit code reported while the state is neither Succeeded,
                    // Failed nor Terminated.
                    var logLevel = GetPipelineLogLevelBasedOnContainerState(containerState);

                    if (containerState.State != "Running")
                    {
                        await PostPipelineStepLog(
                            $"Container '{containerName}' current state: '{containerState.State}'",
                            logLevel);
                    }

                    // States such as Waiting with no exit code keep the loop going.
                    if (logLevel == PipelineStepLogLevel.ERROR)
                    {
                        _containerRunFailed = true;
                        break;
                    }
                }

                // Waits 10 seconds between polls.
                await Task.Delay(10000);
            }
        }

        /// <summary>
        /// No exit code or 0 gives INFO; any other code, such as 1 or 137, gives ERROR.
        /// </summary>
        private static PipelineStepLogLevel GetPipelineLogLevelBasedOnContainerState(ContainerState containerState)
        {
            return containerState.ExitCode is null || containerState.ExitCode == 0 ? PipelineStepLogLevel.INFO
                                                                                   : PipelineStepLogLevel.ERROR;
        }

        /// <summary>
        /// Also records a keyword hit in _logsContainedErrorKeywords, which StartStep later uses to
        /// mark the step as "Error".
        /// </summary>
        private PipelineStepLogLevel GetPipelineLogLevelBasedOnLogContent(string logContent)
        {
            if (LogContainsErrorKeywords(logContent))
            {
                if (!_logsContainedErrorKeywords)
                {
                    _logsContainedErrorKeywords = true;
                }

                return PipelineStepLogLevel.ERROR;
            }
            return PipelineStepLogLevel.INFO;
        }

        private bool LogContainsErrorKeywords(string logContent)
        {
            return Array.Exists(_errorKeywords, errorKeyword => logContent.Contains(errorKeyword, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Posts only the lines not seen in the previous poll, then stores the full current log as
        /// the new baseline.
        /// </summary>
        private async Task FetchAndPostNewContainerLogsAsync(
            ContainerGroupResource containerGroup,
            ContainerState containerState,
            string containerName)
        {
            var logsResponse = await containerGroup.GetContainerLogsAsync(containerName);

            var currentLogs = logsResponse.Value.Content;

            var newLogs = GetNewLogEntries(_previousLogs, currentLogs);

            if (!string.IsNullOrWhiteSpace(newLogs))
            {
                // Both levels are computed before choosing, so the keyword flag is set even when
                // the container state alone already gives ERROR.
                var pipelineLogLevelBasedOnContainerState = GetPipelineLogLevelBasedOnContainerState(containerState);

                var pipelineLogLevelBasedOnLogContent = GetPipelineLogLevelBasedOnLogContent(newLogs);

                // A failing exit code takes precedence; otherwise the level comes from whether the
                // new lines contain an error keyword.
                await PostPipelineStepLog(
                    newLogs ?? "",
                    pipelineLogLevelBasedOnContainerState == PipelineStepLogLevel.ERROR ?
                        pipelineLogLevelBasedOnContainerState : pipelineLogLevelBasedOnLogContent);
            }

            // Updated on every poll, including when nothing new was posted.
            _previousLogs = currentLogs;
        }

        /// <summary>
        /// Compares whole lines as a set, so a line identical to any earlier line is not reported
        /// again.
        /// </summary>
        private static string GetNewLogEntries(string previousLogs, string currentLogs)
        {
            // On the first poll, when no earlier logs exist, the whole current log is new.
            if (string.IsNullOrWhiteSpace(previousLogs))
            {
                return currentLogs;
            }

            var previousLogLines = new HashSet<string>(previousLogs.Split('\n'));

            var currentLogLines = currentLogs.Split('\n');

            // Example: previous "a\nb" and current "a\nb\nc\nb" give "c", since the second "b"
            // matches an earlier line.
            var newLogLines = currentLogLines.Where(
                line => !previousLogLines.Contains(line)).ToList();

            return string.Join("\n", newLogLines);
        }
    }
}
