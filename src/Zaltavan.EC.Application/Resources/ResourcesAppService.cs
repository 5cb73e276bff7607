/*
 * Application service for resources: a paged list with navigation properties, single fetches with
 * or without them, and create, update and delete, plus three paged lookups over resource types,
 * categories and measure units. The list and fetch paths use IResourceRepository, while the
 * lookups query generic repositories directly and map the entities to LookupDto. Create and update
 * both reject a default ResourceTypeId before touching the repository. The EC.Resources policy
 * covers every method, and delete, create and edit each add their own policy.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Zaltavan.EC.Shared;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.EC.Resources;

[RemoteService(IsEnabled = false)]
[Authorize("EC.Resources")]
public class ResourcesAppService : ApplicationService, IResourcesAppService
{
    /// <summary>
    /// Only this repository is the custom interface; the other three are generic repositories used
    /// solely by the lookup methods.
    /// </summary>
    private readonly IResourceRepository _resourceRepository;
    private readonly IRepository<ResourceType, Guid> _resourceTypeRepository;
    private readonly IRepository<ResourceCategory, Guid> _resourceCategoryRepository;
    private readonly IRepository<MeasureUnit, Guid> _measureUnitRepository;


    public ResourcesAppService(IResourceRepository resourceRepository, IRepository<ResourceType, Guid> resourceTypeRepository, IRepository<ResourceCategory, Guid> resourceCategoryRepository, IRepository<MeasureUnit, Guid> measureUnitRepository)
    {
        _resourceRepository = resourceRepository;
        _resourceTypeRepository = resourceTypeRepository;
        _resourceCategoryRepository = resourceCategoryRepository;
        _measureUnitRepository = measureUnitRepository;
    }

    public virtual async Task<PagedResultDto<ResourceWithNavigationPropertiesDto>> GetListAsync(GetResourcesInput input)
    {
        // Count and page take the same long filter list, passed by position, so both argument
        // lists must stay in step or TotalCount would count a different set than Items; the
        // Min/Max pairs bound each range.
        var totalCount = await _resourceRepository.GetCountAsync(input.FilterText, input.Name, input.DisplayName, input.Alias, input.PriceMin, input.PriceMax, input.AnnualPriceMin, input.AnnualPriceMax, input.MonthlyPriceMin, input.MonthlyPriceMax, input.DailyPriceMin, input.DailyPriceMax, input.WeeklyPriceMin, input.WeeklyPriceMax, input.HourlyPriceMin, input.HourlyPriceMax, input.PeriodicPriceMin, input.PeriodicPriceMax, input.PriceAllowedResourceQuantityMin, input.PriceAllowedResourceQuantityMax, input.ExpiringResourceId, input.TrialDayCountMin, input.TrialDayCountMax, input.WaitingDayAfterExpireMin, input.WaitingDayAfterExpireMax, input.OneTimeSubscriptionDefaultDayCountMin, input.OneTimeSubscriptionDefaultDayCountMax, input.Description, input.IsCheckSubscriptionPaymentTotalEnabled, input.DisplayOrderMin, input.DisplayOrderMax, input.PeriodicDayCountMin, input.PeriodicDayCountMax, input.HourlyHourCountMin, input.HourlyHourCountMax, input.DefaultResourceBeginDateMin, input.DefaultResourceBeginDateMax, input.SubscriptionType, input.IsActive, input.ResourceTypeId, input.ResourceCategoryId, input.MeasureUnitId);
        var items = await _resourceRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.DisplayName, input.Alias, input.PriceMin, input.PriceMax, input.AnnualPriceMin, input.AnnualPriceMax, input.MonthlyPriceMin, input.MonthlyPriceMax, input.DailyPriceMin, input.DailyPriceMax, input.WeeklyPriceMin, input.WeeklyPriceMax, input.HourlyPriceMin, input.HourlyPriceMax, input.PeriodicPriceMin, input.PeriodicPriceMax, input.PriceAllowedResourceQuantityMin, input.PriceAllowedResourceQuantityMax, input.ExpiringResourceId, input.TrialDayCountMin, input.TrialDayCountMax, input.WaitingDayAfterExpireMin, input.WaitingDayAfterExpireMax, input.OneTimeSubscriptionDefaultDayCountMin, input.OneTimeSubscriptionDefaultDayCountMax, input.Description, input.IsCheckSubscriptionPaymentTotalEnabled, input.DisplayOrderMin, input.DisplayOrderMax, input.PeriodicDayCountMin, input.PeriodicDayCountMax, input.HourlyHourCountMin, input.HourlyHourCountMax, input.DefaultResourceBeginDateMin, input.DefaultResourceBeginDateMax, input.SubscriptionType, input.IsActive, input.ResourceTypeId, input.ResourceCategoryId, input.MeasureUnitId, input.Sorting, input.MaxResultCount, input.SkipCount);
        return new PagedResultDto<ResourceWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<System.Collections.Generic.List<ResourceWithNavigationProperties>, System.Collections.Generic.List<ResourceWithNavigationPropertiesDto>>(items)
        };
    }

    /// <summary>
    /// Returns the resource with its navigation properties, unlike GetAsync, which maps the bare
    /// Resource entity to ResourceDto.
    /// </summary>
    public virtual async Task<ResourceWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return ObjectMapper.Map<ResourceWithNavigationProperties, ResourceWithNavigationPropertiesDto>
            (await _resourceRepository.GetWithNavigationPropertiesAsync(id));
    }

    public virtual async Task<ResourceDto> GetAsync(Guid id)
    {
        return ObjectMapper.Map<Resource, ResourceDto>(
            await _resourceRepository.GetAsync(id));
    }

    public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetResourceTypeLookupAsync(LookupRequestDto input)
    {
        // A null, empty or whitespace filter adds no condition; otherwise only types whose
        // DisplayName is non-null and contains the filter match, so null display names never
        // match.
        var query = (await _resourceTypeRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.DisplayName != null && x.DisplayName.Contains(input.Filter));

        // Paging builds on the filtered query without changing it, so the count below still sees
        // every match; e.g. 25 matches with SkipCount 20 and MaxResultCount 10 give 5 items and
        // TotalCount 25.
        var resourceTypes = await query
            .PageBy(input.SkipCount, input.MaxResultCount)
            .ToDynamicListAsync<ResourceType>();
        // The count runs synchronously as a second query over the filtered, unpaged set.
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<System.Collections.Generic.List<ResourceType>, System.Collections.Generic.List<LookupDto<Guid>>>(resourceTypes)
        };
    }

    /// <summary>
    /// Same filtering, paging and count as the type lookup, but the result is typed
    /// LookupDto&lt;Guid?&gt; rather than LookupDto&lt;Guid&gt;.
    /// </summary>
    public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetResourceCategoryLookupAsync(LookupRequestDto input)
    {
        var query = (await _resourceCategoryRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.DisplayName != null && x.DisplayName.Contains(input.Filter));

        var resourceCategories = await query
            .PageBy(input.SkipCount, input.MaxResultCount)
            .ToDynamicListAsync<ResourceCategory>();
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid?>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<System.Collections.Generic.List<ResourceCategory>, System.Collections.Generic.List<LookupDto<Guid?>>>(resourceCategories)
        };
    }

    /// <summary>
    /// Measure units follow the same pattern and also return LookupDto&lt;Guid?&gt;.
    /// </summary>
    public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetMeasureUnitLookupAsync(LookupRequestDto input)
    {
        var query = (await _measureUnitRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.DisplayName != null && x.DisplayName.Contains(input.Filter));

        var measureUnits = await query
            .PageBy(input.SkipCount, input.MaxResultCount)
            .ToDynamicListAsync<MeasureUnit>();
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid?>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<System.Collections.Generic.List<MeasureUnit>, System.Collections.Generic.List<LookupDto<Guid?>>>(measureUnits)
        };
    }

    [Authorize("EC.Resources.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _resourceRepository.DeleteAsync(id);
    }

    [Authorize("EC.Resources.Create")]
    public virtual async Task<ResourceDto> CreateAsync(ResourceCreateDto input)
    {
        // A resource must name a type; a ResourceTypeId still at its default value is rejected
        // with a localized UserFriendlyException before mapping, so nothing is inserted.
        if (input.ResourceTypeId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["ResourceType"]]);
        }

        var resource = ObjectMapper.Map<ResourceCreateDto, Resource>(input);

        // Assigned after mapping, so the tenant comes from the current context, never from the
        // DTO.
        resource.TenantId = CurrentTenant.Id;

        // autoSave commits the insert now, so save failures surface inside this call and the
        // returned DTO reflects the saved entity.
        resource = await _resourceRepository.InsertAsync(resource, autoSave: true);

        return ObjectMapper.Map<Resource, ResourceDto>(resource);
    }

    [Authorize("EC.Resources.Edit")]
    public virtual async Task<ResourceDto> UpdateAsync(Guid id, ResourceUpdateDto input)
    {
        // Same type check as CreateAsync, made before the stored resource is loaded, so an invalid
        // update does no database read.
        if (input.ResourceTypeId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["ResourceType"]]);
        }

        var resource = await _resourceRepository.GetAsync(id);
        // Input is copied onto the loaded entity and then saved through UpdateAsync; the id
        // argument, not the DTO, chooses which resource changes.
        ObjectMapper.Map(input, resource);
        resource = await _resourceRepository.UpdateAsync(resource);

        return ObjectMapper.Map<Resource, ResourceDto>(resource);
    }
}
