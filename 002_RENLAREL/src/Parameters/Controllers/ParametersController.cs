/*
 * Exposes two conversions of planning parameters, both done by the parameters service. One turns a
 * serialized parameter string into a Parameter array; the other turns a Parameter array into a
 * parameter JSON string. Neither route has server or cluster values, so no connection credentials
 * are built here.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Models.Parameters;
using RENLAREL.Services;
using RENLAREL.Services.Parameters;

namespace RENLAREL.Controllers.Parameters
{
    [PreventNullOrEmptyArguments]
    public class ParametersController : RENLARELController
    {
        private readonly IParametersService _parameterService;

        public ParametersController(IParametersService parameterService, IResponseService responseService) : base(responseService)
        {
            _parameterService = parameterService;
        }


        [HttpPost]
        [Route("deserialize")]
        public ActionResult<Parameter[]> DeserializeParametersString([FromBody] ApiStringBody parametersString)
        {
            // The serialized text is read from the String property of the wrapper body and handed
            // to the service unchanged.
            var parameters = _parameterService.DeserializeParametersString(parametersString.String);

            return Ok(parameters);
        }

        [HttpPost]
        [Route("parameterJSON/string")]
        public ActionResult<string> ConvertToParameterJSONString([FromBody] Parameter[] parameters)
        {
            var jsonString = _parameterService.ConvertToParameterJSONString(parameters);

            return Ok(jsonString);
        }
    }
}
