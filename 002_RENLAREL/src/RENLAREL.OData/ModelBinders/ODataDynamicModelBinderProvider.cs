/*
 * Supplies the dynamic body binder for every parameter whose declared type is object, and returns
 * null for other types so later providers handle them.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;

namespace RENLAREL.OData.ModelBinders;

public class ODataDynamicModelBinderProvider : IModelBinderProvider
{
    public IModelBinder GetBinder(ModelBinderProviderContext context)
    {
        if (context?.Metadata.ModelType == typeof(object))
        {
            return new BinderTypeModelBinder(typeof(ODataDynamicModelBinder));
        }

        return null;
    }
}
