/*
 * Registers the AutoMapper maps between the application's entities and their DTOs. An entity
 * usually has a map to its DTO, maps from its create and update DTOs back to the entity, lookup
 * maps to LookupDto, and a map for its with-navigation-properties wrapper. A member marked Ignore
 * is not set by the map: it keeps its default on a new object and its current value on an existing
 * one. Anything ignored here therefore has to be filled by whatever does the mapping.
 */
using System;
using AutoMapper;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Resources.MeasureUnits;
using Zaltavan.EC.Shared;
using Zaltavan.EC.Subscriptions;
using Volo.Abp.Identity;

namespace Zaltavan.EC
{
    public class ECApplicationAutoMapperProfile : Profile
    {
        public ECApplicationAutoMapperProfile()
        {
            CreateMap<MeasureUnit, MeasureUnitDto>();
            // Id is ignored in every create and update map in this profile. Mapping a create DTO
            // never sets the key, and mapping an update DTO onto a loaded entity keeps that
            // entity's Id.
            CreateMap<MeasureUnitCreateDto, MeasureUnit>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<MeasureUnitUpdateDto, MeasureUnit>().ForMember(d => d.Id, o => o.Ignore());
            // A lookup shows DisplayName when it is not null and falls back to Name otherwise. For
            // example, a null DisplayName with Name "kg" gives "kg". MeasureUnit has only the
            // Guid? lookup map, so mapping it to LookupDto<Guid> has no map to use.
            CreateMap<MeasureUnit, LookupDto<Guid?>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));

            CreateMap<ResourceType, ResourceTypeDto>();
            CreateMap<ResourceTypeCreateDto, ResourceType>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<ResourceTypeUpdateDto, ResourceType>().ForMember(d => d.Id, o => o.Ignore());
            // AutoMapper matches on the exact destination type, so LookupDto<Guid> and
            // LookupDto<Guid?> each need their own map, even though both use the same DisplayName
            // rule.
            CreateMap<ResourceType, LookupDto<Guid>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));
            CreateMap<ResourceType, LookupDto<Guid?>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));

            CreateMap<ResourceCategory, ResourceCategoryDto>();
            CreateMap<ResourceCategoryCreateDto, ResourceCategory>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<ResourceCategoryUpdateDto, ResourceCategory>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<ResourceCategory, LookupDto<Guid>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));
            CreateMap<ResourceCategory, LookupDto<Guid?>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));

            CreateMap<Resource, ResourceDto>();
            CreateMap<ResourceCreateDto, Resource>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<ResourceUpdateDto, Resource>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<Resource, LookupDto<Guid>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));
            CreateMap<Resource, LookupDto<Guid?>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));
            CreateMap<ResourceWithNavigationProperties, ResourceWithNavigationPropertiesDto>();

            // Users are shown in lookups by their UserName.
            CreateMap<IdentityUser, LookupDto<Guid>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.UserName));

            // Creator and Modifier are ignored, so a mapped SubscriptionDto carries neither until
            // something sets them after mapping.
            CreateMap<Subscription, SubscriptionDto>().ForMember(d => d.Creator, o => o.Ignore()).ForMember(d => d.Modifier, o => o.Ignore());
            CreateMap<SubscriptionCreateDto, Subscription>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<Subscription, LookupDto<Guid>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));
            CreateMap<SubscriptionWithNavigationProperties, SubscriptionWithNavigationPropertiesDto>();

            CreateMap<SubscriptionChange, SubscriptionChangeDto>();
            CreateMap<SubscriptionChangeCreateDto, SubscriptionChange>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<SubscriptionChangeUpdateDto, SubscriptionChange>().ForMember(d => d.Id, o => o.Ignore());
            // Only Creator is ignored here. Every other member of the change wrapper is mapped by
            // name.
            CreateMap<SubscriptionChangeWithNavigationProperties, SubscriptionChangeWithNavigationPropertiesDto>().ForMember(d => d.Creator, o => o.Ignore());

            CreateMap<SubscriptionPayment, SubscriptionPaymentDto>().ForMember(d => d.Creator, o => o.Ignore()).ForMember(d => d.Modifier, o => o.Ignore());
            // The names differ, so AutoMapper would not pair these members by itself:
            // RecurringPaymentEnabled on the create DTO becomes IsRecurring on the entity. The
            // update map has no such rule.
            CreateMap<SubscriptionPaymentCreateDto, SubscriptionPayment>().ForMember(d => d.Id, o => o.Ignore())
                .ForMember(d => d.IsRecurring, o => o.MapFrom(s => s.RecurringPaymentEnabled));
            CreateMap<SubscriptionPaymentUpdateDto, SubscriptionPayment>().ForMember(d => d.Id, o => o.Ignore());
            // A payment lookup shows its Description, not a name, and falls back to nothing when
            // Description is null.
            CreateMap<SubscriptionPayment, LookupDto<Guid>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.Description));
            CreateMap<SubscriptionPaymentWithNavigationProperties, SubscriptionPaymentWithNavigationPropertiesDto>();

            CreateMap<SubscriptionItem, SubscriptionItemDto>().ForMember(d => d.Creator, o => o.Ignore()).ForMember(d => d.Modifier, o => o.Ignore());
            CreateMap<SubscriptionItemCreateDto, SubscriptionItem>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<SubscriptionItemUpdateDto, SubscriptionItem>().ForMember(d => d.Id, o => o.Ignore());
            // An item lookup shows Name directly, with no DisplayName fallback.
            CreateMap<SubscriptionItem, LookupDto<Guid>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.Name));
            // These six times are read from the nested SubscriptionItem. By name, AutoMapper
            // flattening would look for SubscriptionItemPlannedDateTime and similar members, not
            // PlannedDateTime, so each mapping is spelled out.
            CreateMap<SubscriptionItemWithNavigationProperties, SubscriptionItemWithNavigationPropertiesDto>()
                .ForMember(d => d.PlannedDateTime, o => o.MapFrom(s => s.SubscriptionItem.PlannedDateTime))
                .ForMember(d => d.StartTime, o => o.MapFrom(s => s.SubscriptionItem.StartTime))
                .ForMember(d => d.EndTime, o => o.MapFrom(s => s.SubscriptionItem.EndTime))
                .ForMember(d => d.BelongDate, o => o.MapFrom(s => s.SubscriptionItem.BelongDate))
                .ForMember(d => d.ConsumedDateTime, o => o.MapFrom(s => s.SubscriptionItem.ConsumedDateTime))
                .ForMember(d => d.NegativeBelongDate, o => o.MapFrom(s => s.SubscriptionItem.NegativeBelongDate));

            CreateMap<SubscriptionItemChange, SubscriptionItemChangeDto>();
            CreateMap<SubscriptionItemChangeCreateDto, SubscriptionItemChange>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<SubscriptionItemChangeUpdateDto, SubscriptionItemChange>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<SubscriptionItemChangeWithNavigationProperties, SubscriptionItemChangeWithNavigationPropertiesDto>();

            // Seven DTO members are ignored: the attended date and time, and the Observer,
            // Consumer, SubscriptionPayment, Subscription and Resource objects. A mapped observer
            // DTO carries none of these until they are filled separately.
            CreateMap<SubscriptionItemObserver, SubscriptionItemObserverDto>()
                .ForMember(d => d.AttendedDate, o => o.Ignore()).ForMember(d => d.AttendedTime, o => o.Ignore())
                .ForMember(d => d.Observer, o => o.Ignore()).ForMember(d => d.Consumer, o => o.Ignore())
                .ForMember(d => d.SubscriptionPayment, o => o.Ignore()).ForMember(d => d.Subscription, o => o.Ignore())
                .ForMember(d => d.Resource, o => o.Ignore());
            CreateMap<SubscriptionItemObserverCreateDto, SubscriptionItemObserver>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<SubscriptionItemObserverUpdateDto, SubscriptionItemObserver>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<SubscriptionItemObserverWithNavigationProperties, SubscriptionItemObserverWithNavigationPropertiesDto>();
        }
    }
}
