/*
 * Declares reading the planning tree for a search string, either as rows wrapped in a result type
 * or as one node object.
 */
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface ITreeViewService
	{
		Task<GetStoredProcedureResult<IReadOnlyCollection<PlanningTreeView>>> GetPlanningTreeView(
			ConnectionCredentials connectionCredentials, string searchString);
		Task<PlanningTreeViewNode> GetPlanningTreeViewNodes(
			ConnectionCredentials connectionCredentials, string searchString);
	}
}
