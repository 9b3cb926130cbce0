/*
 * Registers OData on the MVC builder. It builds an EDM model with one entity set whose entities
 * carry an integer key plus an open bag of dynamic properties, and enables the select, filter,
 * orderby, expand and count query options. It routes OData requests by server, cluster and
 * procedure, and puts the custom body binder ahead of the built-in ones.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.ModelBuilder;
using RENLAREL.OData.Models;
using RENLAREL.OData.ModelBinders;

namespace RENLAREL.OData.Extensions;

public static class ODataMvcBuilderExtensions
{
    public static IMvcBuilder AddRenlarelOData(
        this IMvcBuilder services)
    {
        var modelBuilder = new ODataModelBuilder();
        var entity = modelBuilder.EntityType<RenlarelOData>();
        entity.HasKey(c => c.Id);
        // Using the dictionary as the dynamic property container makes the entity type open, so
        // any column a procedure returns can be serialized without being declared in the model.
        entity.HasDynamicProperties(c => c.Properties);
        modelBuilder.EntitySet<RenlarelOData>("RenlarelOData");

        services.AddOData(options => options
                .Select()
                .Filter()
                .OrderBy()
                .Expand()
                .Count()
                .SetMaxTop(null)
                .AddRouteComponents("odata/{server}/{cluster}/{procedure}", modelBuilder.GetEdmModel()))
            .Services
            .Configure<MvcOptions>(options =>
            {
                // Inserting at index 0 makes this provider be asked before the built-in providers,
                // so object-typed parameters get its binder instead of a default one.
                options.ModelBinderProviders.Insert(0, new ODataDynamicModelBinderProvider());
            });

        return services;
    }
}
