/*
 * Paged input for organization-unit lists, with optional parent, id, filter text and sort-by id.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace OBSAVIK.Contracts.Identity;

public class GetFilteredOrganizationUnitInput : PagedResultRequestDto
{
    public Guid? ParentId { get; set; }
    public Guid? Id { get; set; }
    public string? Filter { get; set; }
    public Guid? SortById { get; set; }
}
