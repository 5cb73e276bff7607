/*
 * Tests the application services for measure units, resource types, resource categories and
 * resources. Each test signs in first, and the signed-in user's grants decide which calls are
 * allowed. The tests cover create, list with filters and paging, update, delete, navigation
 * properties and lookups, and they check that permissions and tenant boundaries are enforced on
 * the same services. Data is created through the services themselves rather than seeded, so
 * validation runs on every create.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;
using Xunit;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Resources.MeasureUnits;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Tests.Resources
{
    public class ResourceServicesTests : ECTestBase
    {
        /// <summary>
        /// Each area has a base grant for reading plus Create, Edit and Delete grants. Together
        /// they allow every call made in these tests.
        /// </summary>
        private static readonly string[] AllGrants =
        {
            "EC.MeasureUnits", "EC.MeasureUnits.Create", "EC.MeasureUnits.Edit", "EC.MeasureUnits.Delete",
            "EC.ResourceTypes", "EC.ResourceTypes.Create", "EC.ResourceTypes.Edit", "EC.ResourceTypes.Delete",
            "EC.ResourceCategories", "EC.ResourceCategories.Create", "EC.ResourceCategories.Edit", "EC.ResourceCategories.Delete",
            "EC.Resources", "EC.Resources.Create", "EC.Resources.Edit", "EC.Resources.Delete"
        };

        [Fact]
        public async Task Measure_units_are_listed_filtered_paged_updated_and_deleted()
        {
            Login("admin", TenantId, AllGrants);
            var service = Get<IMeasureUnitsAppService>();
            var hour = await service.CreateAsync(new MeasureUnitCreateDto { Name = "hour", DisplayName = "Hour", DisplayOrder = 1 });
            await service.CreateAsync(new MeasureUnitCreateDto { Name = "day", DisplayName = "Day", DisplayOrder = 2 });

            // With a page size of 1 and descending DisplayOrder, only "day" (order 2) is returned,
            // while TotalCount still counts both units.
            var page = await service.GetListAsync(new GetMeasureUnitsInput { MaxResultCount = 1, Sorting = "DisplayOrder desc" });
            Assert.Equal(2, page.TotalCount);
            Assert.Equal("day", Assert.Single(page.Items).Name);
            // FilterText matches by substring, so "our" selects "hour" but not "day".
            Assert.Equal("hour", Assert.Single((await service.GetListAsync(new GetMeasureUnitsInput { FilterText = "our" })).Items).Name);

            await service.UpdateAsync(hour.Id, new MeasureUnitUpdateDto { Name = "hours", DisplayName = "Hours" });
            Assert.Equal("hours", (await service.GetAsync(hour.Id)).Name);

            await service.DeleteAsync(hour.Id);
            // After the delete, one unit remains, and reading the deleted id throws
            // EntityNotFoundException.
            Assert.Equal(1, (await service.GetListAsync(new GetMeasureUnitsInput())).TotalCount);
            await Assert.ThrowsAsync<EntityNotFoundException>(() => service.GetAsync(hour.Id));
        }

        [Fact]
        public async Task Resource_types_are_created_filtered_updated_and_deleted()
        {
            Login("admin", TenantId, AllGrants);
            var service = Get<IResourceTypesAppService>();
            var room = await service.CreateAsync(new ResourceTypeCreateDto { Name = "room", DisplayName = "Room", IsMustBeSubscribed = true });
            await service.CreateAsync(new ResourceTypeCreateDto { Name = "meal", DisplayName = "Meal" });

            // Only "room" was created with IsMustBeSubscribed, so filtering on that flag returns
            // just that type.
            var mustBe = await service.GetListAsync(new GetResourceTypesInput { IsMustBeSubscribed = true });
            Assert.Equal(room.Id, Assert.Single(mustBe.Items).Id);

            await service.UpdateAsync(room.Id, new ResourceTypeUpdateDto { Name = "room", DisplayName = "Bedroom" });
            Assert.Equal("Bedroom", (await service.GetAsync(room.Id)).DisplayName);
            await service.DeleteAsync(room.Id);
            Assert.Equal(1, (await service.GetListAsync(new GetResourceTypesInput())).TotalCount);
        }

        [Fact]
        public async Task Resource_categories_are_filtered_by_parent()
        {
            Login("admin", TenantId, AllGrants);
            var service = Get<IResourceCategoriesAppService>();
            var parent = await service.CreateAsync(new ResourceCategoryCreateDto { Name = "dorm" });
            // The child is linked to the parent only through ParentId.
            var child = await service.CreateAsync(new ResourceCategoryCreateDto { Name = "north", ParentId = parent.Id });

            // Filtering by ParentId returns the direct child.
            var children = await service.GetListAsync(new GetResourceCategoriesInput { ParentId = parent.Id });
            Assert.Equal(child.Id, Assert.Single(children.Items).Id);

            await service.UpdateAsync(child.Id, new ResourceCategoryUpdateDto { Name = "south", ParentId = parent.Id });
            Assert.Equal("south", (await service.GetAsync(child.Id)).Name);
            await service.DeleteAsync(child.Id);
            // After the child is deleted, the parent has no children left.
            Assert.Empty((await service.GetListAsync(new GetResourceCategoriesInput { ParentId = parent.Id })).Items);
        }

        [Fact]
        public async Task Resources_carry_their_navigation_properties_and_lookups()
        {
            Login("admin", TenantId, AllGrants);
            var type = await Get<IResourceTypesAppService>().CreateAsync(new ResourceTypeCreateDto { Name = "room", DisplayName = "Room" });
            var category = await Get<IResourceCategoriesAppService>().CreateAsync(new ResourceCategoryCreateDto { Name = "dorm", DisplayName = "Dorm" });
            var unit = await Get<IMeasureUnitsAppService>().CreateAsync(new MeasureUnitCreateDto { Name = "day", DisplayName = "Day" });
            var service = Get<IResourcesAppService>();

            // Creating a resource without a ResourceTypeId is refused with a friendly validation
            // message naming the field.
            var refused = await Assert.ThrowsAsync<UserFriendlyException>(() => service.CreateAsync(new ResourceCreateDto { Name = "Room101" }));
            Assert.Equal("The ResourceType field is required.", refused.Message);

            var resource = await service.CreateAsync(new ResourceCreateDto
            {
                Name = "Room101", DisplayName = "Room 101", DailyPrice = 30, IsActive = true,
                ResourceTypeId = type.Id, ResourceCategoryId = category.Id, MeasureUnitId = unit.Id
            });
            // Room102 has no category and costs 50 per day, so the filter below excludes it for
            // both reasons.
            await service.CreateAsync(new ResourceCreateDto { Name = "Room102", DailyPrice = 50, ResourceTypeId = type.Id });

            // The filters are combined, so a resource must cost at most 40 per day and also belong
            // to the category.
            var cheap = await service.GetListAsync(new GetResourcesInput { DailyPriceMax = 40, ResourceCategoryId = category.Id });
            var item = Assert.Single(cheap.Items);
            Assert.Equal(("Room101", "Room", "Dorm", "Day"),
                (item.Resource.Name, item.ResourceType.DisplayName, item.ResourceCategory!.DisplayName, item.MeasureUnit!.DisplayName));
            Assert.Equal("Dorm", (await service.GetWithNavigationPropertiesAsync(resource.Id)).ResourceCategory!.DisplayName);

            // The "Ro" filter matches the type's name or display name; the other lookups have no
            // filter and return their single row.
            Assert.Equal(type.Id, Assert.Single((await service.GetResourceTypeLookupAsync(new LookupRequestDto { Filter = "Ro" })).Items).Id);
            Assert.Equal(category.Id, Assert.Single((await service.GetResourceCategoryLookupAsync(new LookupRequestDto())).Items).Id);
            Assert.Equal(unit.Id, Assert.Single((await service.GetMeasureUnitLookupAsync(new LookupRequestDto())).Items).Id);

            // An update that drops ResourceTypeId is refused in the same way as a create without
            // it.
            await Assert.ThrowsAsync<UserFriendlyException>(() => service.UpdateAsync(resource.Id, new ResourceUpdateDto { Name = "x" }));
            await service.UpdateAsync(resource.Id, new ResourceUpdateDto { Name = "Room101", DailyPrice = 35, ResourceTypeId = type.Id });
            Assert.Equal(35, (await service.GetAsync(resource.Id)).DailyPrice);

            await service.DeleteAsync(resource.Id);
            Assert.Equal(1, (await service.GetListAsync(new GetResourcesInput())).TotalCount);
        }

        [Fact]
        public async Task Calls_without_their_permission_are_refused()
        {
            // The viewer gets only the base read grants for measure units and resources.
            Login("viewer", TenantId, "EC.MeasureUnits", "EC.Resources");
            await Get<IMeasureUnitsAppService>().GetListAsync(new GetMeasureUnitsInput());

            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Get<IMeasureUnitsAppService>().CreateAsync(new MeasureUnitCreateDto()));
            // Resource types need their own grant, which the viewer lacks.
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Get<IResourceTypesAppService>().GetListAsync(new GetResourceTypesInput()));
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Get<IResourcesAppService>().DeleteAsync(Guid.NewGuid()));
        }

        [Fact]
        public async Task Another_tenants_rows_do_not_show()
        {
            Login("admin", TenantId, AllGrants);
            var service = Get<IMeasureUnitsAppService>();
            await service.CreateAsync(new MeasureUnitCreateDto { Name = "ours" });
            // Rows created while the current tenant is changed belong to the other tenant.
            using (Get<ICurrentTenant>().Change(OtherTenantId))
            {
                await service.CreateAsync(new MeasureUnitCreateDto { Name = "theirs" });
            }

            var list = await service.GetListAsync(new GetMeasureUnitsInput());
            // The list shows only the current tenant's row.
            Assert.Equal("ours", Assert.Single(list.Items).Name);
        }
    }
}
