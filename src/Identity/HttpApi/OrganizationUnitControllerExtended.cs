/*
 * Exposes three GET endpoints that hand each request to an injected organization-unit application
 * service and return its result unchanged. Each call also passes the request's abort token, so a
 * client disconnect can cancel the service work. The class is abstract and generic over the filter
 * input, so a concrete subclass must supply both the service and the input type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OBSAVIK.Constants;
using OBSAVIK.Contracts.Identity;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Identity;

namespace OBSAVIK.Identity.HttpApi;

[RemoteService(IsEnabled = true)]
[Area("app")]
[ControllerName(ApiRouteConstants.OrganizationUnitExtendedGroupName)]
[Route(ApiRouteConstants.OrganizationUnitBase)]
public abstract class OrganizationUnitControllerExtended<TGetFilteredOrganizationUnitInput> : AbpControllerBase where TGetFilteredOrganizationUnitInput : GetFilteredOrganizationUnitInput
{
    private readonly ICustomOrganizationUnitAppService _customOrganizationUnitAppService;

    protected OrganizationUnitControllerExtended(ICustomOrganizationUnitAppService customOrganizationUnitAppService)
    {
        _customOrganizationUnitAppService = customOrganizationUnitAppService;
    }

    [HttpGet]
    [Route(ApiRouteConstants.OrganizationUnitDirectChildren)]
    public virtual async Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetDirectChildren()
    {
        // Only the abort token is passed, so this request supplies no unit identifier to the
        // service.
        return await _customOrganizationUnitAppService.GetDirectChildrenUnitsForCurrentUser(HttpContext.RequestAborted);
    }

    [HttpGet]
    [Route(ApiRouteConstants.OrganizationUnitAssignableUnits)]
    public virtual async Task<List<OrganizationUnitWithDetailsDto>> GetAssignableUnitsAsync()
    {
        return await _customOrganizationUnitAppService.GetAssignableOrgUnitsByCurrentUser(HttpContext.RequestAborted);
    }

    [HttpGet]
    [Route(ApiRouteConstants.OrganizationUnitFiltered)]
    public virtual async Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetFiltered(TGetFilteredOrganizationUnitInput input)
    {
        // The input object is forwarded as received, without any checks or defaults added here.
        return await _customOrganizationUnitAppService.GetFilteredListAsync(input, HttpContext.RequestAborted);
    }
}
