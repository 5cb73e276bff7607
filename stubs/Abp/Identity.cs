// Stand-in for ABP's Identity and SaaS modules, which are not rebuilt: the user and tenant entities live
// in the program's DbContext (the README shows how to put rows in), and the user DTO with its mapping.
using System;
using AutoMapper;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity
{
    public class IdentityUser : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }
        public virtual string UserName { get; set; } = null!;
        public virtual string? Name { get; set; }
        public virtual string? Surname { get; set; }
        public virtual string? Email { get; set; }
        public virtual string? PhoneNumber { get; set; }
        public virtual bool IsActive { get; set; } = true;

        public IdentityUser() { }

        /// <summary>
        /// Here the email may be left out and nothing is checked or normalized, unlike ABP's
        /// IdentityUser, whose constructor requires a non-null user name and email.
        /// </summary>
        public IdentityUser(Guid id, string userName, string? email = null, Guid? tenantId = null) : base(id)
        {
            UserName = userName;
            Email = email;
            TenantId = tenantId;
        }
    }

    public class IdentityUserDto : FullAuditedEntityDto<Guid>
    {
        public Guid? TenantId { get; set; }
        public string UserName { get; set; } = null!;
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public bool IsActive { get; set; }
    }

    public class AbpIdentityApplicationModuleAutoMapperProfile : Profile
    {
        public AbpIdentityApplicationModuleAutoMapperProfile()
        {
            CreateMap<IdentityUser, IdentityUserDto>();
        }
    }
}

namespace Volo.Saas.Tenants
{
    public class Tenant : FullAuditedAggregateRoot<Guid>
    {
        public virtual string Name { get; set; } = null!;

        public Tenant() { }

        public Tenant(Guid id, string name) : base(id)
        {
            Name = name;
        }
    }
}
