using System;
using AutoMapper;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Resources.MeasureUnits;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC
{
    public class ECApplicationAutoMapperProfile : Profile
    {
        public ECApplicationAutoMapperProfile()
        {
            CreateMap<MeasureUnit, MeasureUnitDto>();
            CreateMap<MeasureUnitCreateDto, MeasureUnit>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<MeasureUnitUpdateDto, MeasureUnit>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<MeasureUnit, LookupDto<Guid?>>().ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName ?? s.Name));

            CreateMap<ResourceType, ResourceTypeDto>();
            CreateMap<ResourceTypeCreateDto, ResourceType>().ForMember(d => d.Id, o => o.Ignore());
            CreateMap<ResourceTypeUpdateDto, ResourceType>().ForMember(d => d.Id, o => o.Ignore());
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
        }
    }
}
