using Microsoft.AspNetCore.SignalR;
using RENLAREL.Hubs;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using Serilog;
using System;
using System.Threading.Tasks;

namespace RENLAREL.Services.Hubs
{
	/// <summary>
	/// Sends new pipeline and step logs to the clients watching the cluster on <see cref="PipelineLogHub"/>.
	/// A failed broadcast is logged and never stops the pipeline.
	/// </summary>
	public class PipelineLogHubService : IPipelineLogHubService
	{
		private readonly IHubContext<PipelineLogHub, IPipelineLogHub> _hubContext;

		public PipelineLogHubService(IHubContext<PipelineLogHub, IPipelineLogHub> hubContext)
		{
			_hubContext = hubContext;
		}

		public async Task PipelineLogPosted(ConnectionCredentials connectionCredentials, PipelineLog postedLog)
		{
			try
			{
				await _hubContext.Clients.Group(GetGroupName(connectionCredentials)).PipelineLogPosted(postedLog);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "PipelineLogHubService PipelineLogPosted error");
			}
		}

		public async Task PipelineStepLogPosted(ConnectionCredentials connectionCredentials, PipelineStepLog postedStepLog)
		{
			try
			{
				await _hubContext.Clients.Group(GetGroupName(connectionCredentials)).PipelineStepLogPosted(postedStepLog);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "PipelineLogHubService PipelineStepLogPosted error");
			}
		}

		private static string GetGroupName(ConnectionCredentials connectionCredentials)
		{
			return $"{connectionCredentials.ServerName}/{connectionCredentials.ClusterName}";
		}
	}
}
