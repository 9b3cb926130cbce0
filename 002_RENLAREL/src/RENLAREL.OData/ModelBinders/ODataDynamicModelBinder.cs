/*
 * Reads the whole request body as text and binds it by content type. JSON is parsed by Newtonsoft
 * into an untyped object, and plain text is bound as the raw string. Any other type, including a
 * missing Content-Type, records a model error and fails binding.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Newtonsoft.Json;

namespace RENLAREL.OData.ModelBinders;

public class ODataDynamicModelBinder : IModelBinder
{
    public async Task BindModelAsync(ModelBindingContext bindingContext)
    {
        if (bindingContext is not null)
        {
            var request = bindingContext.HttpContext.Request;

            // Disposing the reader also closes the request body stream, so the body is consumed
            // once here.
            using var reader = new StreamReader(request.Body);

            var body = await reader.ReadToEndAsync();
            if (IsMediaType(request.ContentType, "application/json"))
            {
                await BindJsonBody(bindingContext, body);
            }
            else if (IsMediaType(request.ContentType, "text/plain"))
            {
                bindingContext.Result = ModelBindingResult.Success(body);
            }
            else
            {
                bindingContext.ModelState.AddModelError(bindingContext.ModelName, "Unsupported content type.");
                bindingContext.Result = ModelBindingResult.Failed();
            }
        }
    }

    private static bool IsMediaType(string contentType, string mediaType)
    {
        // Only the part before any ';' is compared, ignoring case, so "application/json;
        // charset=utf-8" matches "application/json".
        return contentType is not null
            && string.Equals(contentType.Split(';')[0].Trim(), mediaType, StringComparison.OrdinalIgnoreCase);
    }

    private static Task BindJsonBody(ModelBindingContext bindingContext, string body)
    {
        try
        {
            // With no target type, Newtonsoft returns its own token objects, for example a JObject
            // for a JSON object body.
            var bodyModel = JsonConvert.DeserializeObject(body);
            bindingContext.Result = ModelBindingResult.Success(bodyModel);
        }
        catch (Exception)
        {
            // Malformed JSON becomes a model error instead of an exception escaping the binder.
            bindingContext.ModelState.AddModelError(bindingContext.ModelName, "Invalid JSON format.");
            bindingContext.Result = ModelBindingResult.Failed();
        }

        return Task.CompletedTask;
    }
}
