/*
 * Turns policy names into authorization policies at request time, so each policy need not be
 * registered in advance. Fixed names are looked up in a dictionary that ignores case. Names that
 * carry the planning-write, planning-read or integration prefix go to resolvers tried in order,
 * and each resolver returns null when the prefix isn't its own. Any name none of these handles
 * falls to the default provider, which looks at policies registered through AuthorizationOptions.
 * Each policy built here holds one requirement, which the matching registered handler evaluates.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using RENLAREL.Authorization.Requirements;
using RENLAREL.Models.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Authorization.PolicyProviders;

public class RenlarelAuthorizationPolicyProvider : DefaultAuthorizationPolicyProvider
{
    public const string ApplicationAdministratorPolicyName = "ApplicationAdministratorRight";
    public const string DatabaseAdministratorPolicyName = "DatabaseAdministratorRight";
    public const string DatabaseAccessPolicyName = "DatabaseAccessRight";
    public const string PlanningWriteRightsPolicyPrefix = "PlanningWriteRight:";
    public const string PlanningReadRightsPolicyPrefix = "PlanningReadRight:";
    public const string IntegrationRightsPolicyPrefix = "IntegrationRight:";

    /// <summary>
    /// Keyed by the full policy name; the resolver ignores its argument for these entries.
    /// </summary>
    private readonly Dictionary<string, PolicyResolver> _exactPolicies;
    /// <summary>
    /// Tried in list order, and the first policy that isn't null is used.
    /// </summary>
    private readonly List<PolicyResolver> _prefixPolicies;

    /// <summary>
    /// Returns the policy for a name, or null when the name isn't meant for this resolver.
    /// </summary>
    private delegate AuthorizationPolicy PolicyResolver(string policyName);

    public RenlarelAuthorizationPolicyProvider(IOptions<AuthorizationOptions> options) : base(options)
    {
        _exactPolicies  = BuildExactPolicies();
        _prefixPolicies = BuildPrefixPolicies();
    }

    public override Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        ArgumentNullException.ThrowIfNull(policyName);

        // Exact names win over prefixes, and the lookup ignores case, so "databaseaccessright"
        // also matches.
        if (_exactPolicies.TryGetValue(policyName, out var exact))
            return Task.FromResult<AuthorizationPolicy?>(exact(policyName));

        foreach (var resolver in _prefixPolicies)
        {
            var policy = resolver(policyName);
            if (policy is not null)
                return Task.FromResult<AuthorizationPolicy?>(policy);
        }

        // Names nobody matched, such as an unregistered plain name, reach
        // DefaultAuthorizationPolicyProvider.
        return base.GetPolicyAsync(policyName);
    }

    /// <summary>
    /// A new policy object is built on every lookup, and the empty scheme array means the policy
    /// names no authentication schemes of its own.
    /// </summary>
    private static Dictionary<string, PolicyResolver> BuildExactPolicies() =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            [ApplicationAdministratorPolicyName] = _ =>
                new AuthorizationPolicyBuilder([])
                    .AddRequirements(new ApplicationAdministratorRightRequirement())
                    .Build(),

            [DatabaseAdministratorPolicyName] = _ =>
                new AuthorizationPolicyBuilder([])
                    .AddRequirements(new DatabaseAdministratorRightRequirement())
                    .Build(),

            [DatabaseAccessPolicyName] = _ =>
                new AuthorizationPolicyBuilder([])
                    .AddRequirements(new DatabaseAccessRightRequirement())
                    .Build(),
        };

    private static List<PolicyResolver> BuildPrefixPolicies() =>
    [
        policyName =>
        {
            // A non-matching name returns null so GetPolicyAsync moves on to the next resolver.
            if (!policyName.StartsWith(PlanningWriteRightsPolicyPrefix, StringComparison.OrdinalIgnoreCase))
                return null!;

            // Takes the text after the last colon and parses it ignoring case; example:
            // "PlanningWriteRight:factory" gives FACTORY. An unknown or empty name makes
            // Enum.Parse throw, and the exception leaves GetPolicyAsync.
            var planningRight = Enum.Parse<UserPlanningRights>(policyName.Split(':').LastOrDefault() ?? "",
                true);
            return new AuthorizationPolicyBuilder(Array.Empty<string>())
                .AddRequirements(new PlanningWriteRightsRequirement(planningRight!))
                .Build();
        },
    
        policyName =>
        {
            if (!policyName.StartsWith(PlanningReadRightsPolicyPrefix, StringComparison.OrdinalIgnoreCase))
                return null!;

            // Uses the same parsing as the write resolver but builds a read requirement.
            var planningRight = Enum.Parse<UserPlanningRights>(policyName.Split(':').LastOrDefault() ?? "", true);
            return new AuthorizationPolicyBuilder(Array.Empty<string>())
                .AddRequirements(new PlanningReadRightsRequirement(planningRight!))
                .Build();
        },
    
        policyName =>
        {
            if (!policyName.StartsWith(IntegrationRightsPolicyPrefix, StringComparison.OrdinalIgnoreCase))
                return null!;

            // Everything after the prefix is split on commas and empty pieces are dropped;
            // example: "IntegrationRight:DESIGNER,,executor" gives DESIGNER and EXECUTOR, while
            // the bare prefix gives an empty array.
            var rights = policyName[IntegrationRightsPolicyPrefix.Length..]
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(r => Enum.Parse<UserIntegrationRights>(r, true))
                .ToArray();

            return new AuthorizationPolicyBuilder([])
                .AddRequirements(new IntegrationRightsRequirement(rights))
                .Build();
        },
    ];
}
