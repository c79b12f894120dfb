/*
 * Resolves an organization unit id to its code and asks the extended repository for that unit
 * together with all units below it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Contracts.Identity;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;

namespace OBSAVIK.Identity.Domain;

public class ExtendedOrganizationUnitManager(IExtendedOrganizationUnitRepository organizationUnitRepository) : ITransientDependency
{
    /// <summary>
    /// The unit and all its descendants; an empty list when no unit has the id.
    /// </summary>
    public virtual async Task<List<OrganizationUnit>> FindParentWithChildrenAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Only the code is needed, so details are not loaded; for South Branch the code
        // 00001.00002 selects it and South Depot.
        var organizationUnit = await organizationUnitRepository.FindAsync(x => x.Id == id, includeDetails: false, cancellationToken);
        return organizationUnit == null
            ? []
            : await organizationUnitRepository.GetParentAndChildrenWithParentCodeAsync(organizationUnit.Code, cancellationToken: cancellationToken);
    }
}
