/*
 * Declares conversions of parameters between a Parameter array, a serialized string and
 * ParameterJSON, either as an object or as a string. Overloads accept either the array or the
 * string. A further method reads a parameter's active values.
 */
using Newtonsoft.Json.Linq;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Parameters;

namespace RENLAREL.Services.Parameters
{
    public interface IParametersService
    {
        Parameter[] DeserializeParametersString(string parametersString);
        string SerializeParameters(Parameter[] parameters);
        ParameterJSON ConvertToParameterJSON(Parameter[] parameters);
        ParameterJSON ConvertToParameterJSON(string parametersString);
        string ConvertToParameterJSONString(Parameter[] parameters);
        string ConvertToParameterJSONString(string parametersString);
        object[] GetParameterActiveValues(Parameter parameter); 
    }
}
