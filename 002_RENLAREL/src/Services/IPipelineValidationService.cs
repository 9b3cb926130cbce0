/*
 * Declares building a validation payload from one database connection's credentials.
 */
using RENLAREL.Models;
using RENLAREL.Validators;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
	public interface IPipelineValidationService
	{
		Task<ValidationPayload> GetValidationPayload(ConnectionCredentials connectionCredentials);
	}
}
