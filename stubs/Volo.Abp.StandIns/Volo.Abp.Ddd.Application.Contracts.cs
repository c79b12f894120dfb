// Stand-in for ABP's Volo.Abp.Ddd.Application.Contracts package (not served here): the DTO and
// service types this project names, as plain code. Not ABP itself.

namespace Volo.Abp.Application.Dtos
{
    public class PagedResultRequestDto
    {
        public int SkipCount { get; set; }
        public int MaxResultCount { get; set; } = 10;
    }

    public class PagedResultDto<T>
    {
        public long TotalCount { get; set; }
        public IReadOnlyList<T> Items { get; set; } = [];

        public PagedResultDto()
        {
        }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items)
        {
            TotalCount = totalCount;
            Items = items;
        }
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService
    {
    }
}
