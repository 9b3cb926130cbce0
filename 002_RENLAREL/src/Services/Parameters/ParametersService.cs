using Newtonsoft.Json;
using RENLAREL.Models.Parameters;

namespace RENLAREL.Services.Parameters
{
    /// <summary>
    /// Converts parameters between their stored string (JSON array of <see cref="Parameter"/>)
    /// and the parameter JSON (active values by parameter ID) that procedures receive.
    /// </summary>
    public class ParametersService : IParametersService
    {
        public Parameter[] DeserializeParametersString(string parametersString)
        {
            if (string.IsNullOrWhiteSpace(parametersString))
            {
                return Array.Empty<Parameter>();
            }

            return JsonConvert.DeserializeObject<Parameter[]>(parametersString) ?? Array.Empty<Parameter>();
        }

        public string SerializeParameters(Parameter[] parameters)
        {
            return JsonConvert.SerializeObject(parameters ?? Array.Empty<Parameter>());
        }

        public ParameterJSON ConvertToParameterJSON(Parameter[] parameters)
        {
            var parameterJSON = new ParameterJSON();

            foreach (var parameter in (parameters ?? Array.Empty<Parameter>()).Where(p => !string.IsNullOrEmpty(p?.ParameterID)))
            {
                parameterJSON[parameter.ParameterID] = GetParameterActiveValues(parameter);
            }

            return parameterJSON;
        }

        public ParameterJSON ConvertToParameterJSON(string parametersString)
        {
            return ConvertToParameterJSON(DeserializeParametersString(parametersString));
        }

        public string ConvertToParameterJSONString(Parameter[] parameters)
        {
            return JsonConvert.SerializeObject(ConvertToParameterJSON(parameters));
        }

        public string ConvertToParameterJSONString(string parametersString)
        {
            return JsonConvert.SerializeObject(ConvertToParameterJSON(parametersString));
        }

        public object[] GetParameterActiveValues(Parameter parameter)
        {
            return parameter?.Values?.Where(v => v.Active).Select(v => v.Value).ToArray() ?? Array.Empty<object>();
        }
    }
}
