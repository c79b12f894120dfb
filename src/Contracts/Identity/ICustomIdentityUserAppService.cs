/*
 * Contract for creating, updating and deleting users, listing them in pages and looking up a
 * user's organization units. Every operation has an overload with and without a CancellationToken.
 * A nested AuthorizationPermissions class builds permission names from a single root.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;

namespace OBSAVIK.Contracts.Identity;

public interface ICustomIdentityUserAppService
{
    // Create
    Task<IdentityUserDto> CustomCreateAsync(IdentityUserCreateDto input);
    Task<IdentityUserDto> CustomCreateAsync(IdentityUserCreateDto input, CancellationToken cancellationToken);

    // Update
    Task<IdentityUserDto> CustomUpdateAsync(Guid id, IdentityUserUpdateDto input);
    Task<IdentityUserDto> CustomUpdateAsync(Guid id, IdentityUserUpdateDto input, CancellationToken cancellationToken);

    // Delete (single)
    Task CustomDeleteAsync(Guid id);
    Task CustomDeleteAsync(Guid id, CancellationToken cancellationToken);

    // Get list
    Task<PagedResultDto<IdentityUserDto>> CustomGetListAsync(GetIdentityUsersInput input);
    Task<PagedResultDto<IdentityUserDto>> CustomGetListAsync(GetIdentityUsersInput input, CancellationToken cancellationToken);

    // Get user organization units
    Task<List<OrganizationUnitDto>> GetOrganizationUnitsAsync(Guid id);
    Task<List<OrganizationUnitDto>> GetOrganizationUnitsAsync(Guid id, CancellationToken cancellationToken);

    public class AuthorizationPermissions
    {
        public string Default { get; set; }
        public string Edit { get; set; }
        public string Create { get; set; }
        public string Delete { get; set; }

        /// <summary>
        /// The other three names are built from Default at construction, so "Users" gives
        /// "Users.Edit", "Users.Create" and "Users.Delete". Setting Default afterwards does not
        /// change them.
        /// </summary>
        public AuthorizationPermissions()
        {
            Default = "Users";
            Edit = Default + ".Edit";
            Create = Default + ".Create";
            Delete = Default + ".Delete";
        }
    }
}
