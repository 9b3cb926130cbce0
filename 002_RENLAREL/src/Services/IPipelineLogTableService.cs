/*
 * Declares reading pipeline log table entries for one database connection from a given date
 * onward.
 */
using RENLAREL.Models;
using RENLAREL.Models.Integration.Pipelines;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface IPipelineLogTableService
	{
		Task<List<PipelineLogTableEntry>> GetPipelineLogTableEntries(ConnectionCredentials connectionCredentials, DateTime dateFrom);
	}
}
