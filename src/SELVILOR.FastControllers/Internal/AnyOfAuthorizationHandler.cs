/*
 * Grants a composite requirement when any one of its named policies or inline requirement sets
 * authorizes the current user and resource. The handler gets IAuthorizationService from the
 * injected provider on each call. It checks the policy names in list order, then the requirement
 * sets, and stops at the first success. If nothing passes, including when both lists are empty,
 * the requirement is left unmet without calling Fail.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace SELVILOR.FastControllers.Internal;

internal sealed class AnyOfAuthorizationHandler : AuthorizationHandler<AnyOfAuthorizationRequirement>
{
    private readonly IServiceProvider _services;

    public AnyOfAuthorizationHandler(IServiceProvider services)
    {
        _services = services;
    }

    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        AnyOfAuthorizationRequirement requirement)
    {
        var authorizationService = _services.GetRequiredService<IAuthorizationService>();

        foreach (var policyName in requirement.PolicyNames)
        {
            var result = await authorizationService.AuthorizeAsync(
                context.User,
                context.Resource,
                policyName);
            if (result.Succeeded)
            {
                context.Succeed(requirement);
                return;
            }
        }

        // Inline sets are tried only after every named policy has failed. A set passes only when
        // all of its requirements succeed together.
        foreach (var requirementSet in requirement.RequirementSets)
        {
            var result = await authorizationService.AuthorizeAsync(
                context.User,
                context.Resource,
                requirementSet);
            if (result.Succeeded)
            {
                // Returning here skips the remaining sets once one alternative has succeeded.
                context.Succeed(requirement);
                return;
            }
        }
    }
}

internal sealed class AnyOfAuthorizationRequirement : IAuthorizationRequirement
{
    public AnyOfAuthorizationRequirement(
        IReadOnlyList<string> policyNames,
        IReadOnlyList<IReadOnlyList<IAuthorizationRequirement>> requirementSets)
    {
        PolicyNames = policyNames;
        RequirementSets = requirementSets;
    }

    public IReadOnlyList<string> PolicyNames { get; }

    public IReadOnlyList<IReadOnlyList<IAuthorizationRequirement>> RequirementSets { get; }
}
