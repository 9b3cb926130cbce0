/*
 * Sealed shortcut that allows only the DESIGNER integration right by passing that single value to
 * the base constructor, and it can't be repeated on one target.
 */
using RENLAREL.Models.Users;
using System;

namespace RENLAREL.Attributes.Authorize;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RequiresDesignerIntegrationRightAttribute : RequiresIntegrationRightAttribute
{
    public RequiresDesignerIntegrationRightAttribute() : base(UserIntegrationRights.DESIGNER)
    {
    }
}
