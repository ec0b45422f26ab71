// Stand-in for the outside users and organization-unit service (DataPipeline): it answers from the users and units
// listed in the host's settings (section "StandInUsers"), and gives the sign-in stand-in the claims of those users.
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace DataPipeline.Application.Contracts.Users
{
    public class HdUserDto : EntityDto<Guid>
    {
        public Guid? TenantId { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public List<Guid> OrganizationUnitIds { get; set; } = new();

        /// <summary>Surname and name, as the service shows a user; the user name when both are empty.</summary>
        public string GetFullName() => $"{Surname}{Name}".Trim() is { Length: > 0 } n ? n : UserName;
    }

    public interface IHdUserAppService
    {
        Task<HdUserDto> GetAsync(Guid id);
        Task<HdUserDto> FindByIdAsync(Guid id);
        /// <summary>The user's details, or null when the user is unknown.</summary>
        Task<HdUserDto> GetUserDetailAsyncByUserId(Guid userId);
    }

    /// <summary>The users of the settings' "StandInUsers:Users" list.</summary>
    [ExposeServices(typeof(IHdUserAppService), typeof(IUserClaimsSource), typeof(SettingsUserAppService))]
    public class SettingsUserAppService : IHdUserAppService, IUserClaimsSource, ITransientDependency
    {
        private readonly IConfiguration _configuration;
        public SettingsUserAppService(IConfiguration configuration) { _configuration = configuration; }
        public List<HdUserDto> Users => _configuration.GetSection("StandInUsers:Users").Get<List<HdUserDto>>() ?? new List<HdUserDto>();

        public Task<HdUserDto> FindByIdAsync(Guid id) => Task.FromResult(Users.FirstOrDefault(u => u.Id == id));
        public Task<HdUserDto> GetUserDetailAsyncByUserId(Guid userId) => FindByIdAsync(userId);
        public async Task<HdUserDto> GetAsync(Guid id) => await FindByIdAsync(id) ?? throw new Volo.Abp.Domain.Entities.EntityNotFoundException(typeof(HdUserDto), id);

        public async Task<ClaimsPrincipal> FindPrincipalAsync(Guid userId)
        {
            var user = await FindByIdAsync(userId);
            if (user == null) return null;
            var claims = new List<Claim> { new(AbpClaimTypes.UserId, user.Id.ToString()), new(AbpClaimTypes.UserName, user.UserName ?? "") };
            if (user.Name != null) claims.Add(new Claim(AbpClaimTypes.Name, user.Name));
            if (user.Surname != null) claims.Add(new Claim(AbpClaimTypes.SurName, user.Surname));
            if (user.Email != null) claims.Add(new Claim(AbpClaimTypes.Email, user.Email));
            if (user.TenantId != null) claims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId.ToString()));
            return new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer"));
        }
    }
}

namespace DataPipeline.Application.Contracts.OrgaizationUnits
{
    using DataPipeline.Application.Contracts.Users;

    public class HdOrganizationUnitDto : EntityDto<Guid>
    {
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string DisplayName { get; set; }
    }

    public class OrganizationUnitWithUsers
    {
        public HdOrganizationUnitDto OrganizationUnits { get; set; }
        public List<HdUserDto> Users { get; set; } = new();
    }

    public interface IHdOrganizationUnitLookupAppService
    {
        Task<ListResultDto<OrganizationUnitWithUsers>> GetAllOrganizationUnitsWithUsersAsync();
    }

    /// <summary>The units of the settings' "StandInUsers:OrganizationUnits" list, each with the users that name it.</summary>
    [ExposeServices(typeof(IHdOrganizationUnitLookupAppService))]
    public class SettingsOrganizationUnitLookupAppService : IHdOrganizationUnitLookupAppService, ITransientDependency
    {
        private readonly IConfiguration _configuration;
        private readonly SettingsUserAppService _users;
        public SettingsOrganizationUnitLookupAppService(IConfiguration configuration, SettingsUserAppService users) { _configuration = configuration; _users = users; }

        public Task<ListResultDto<OrganizationUnitWithUsers>> GetAllOrganizationUnitsWithUsersAsync()
        {
            var units = _configuration.GetSection("StandInUsers:OrganizationUnits").Get<List<HdOrganizationUnitDto>>() ?? new List<HdOrganizationUnitDto>();
            var users = _users.Users;
            return Task.FromResult(new ListResultDto<OrganizationUnitWithUsers>(units.Select(u => new OrganizationUnitWithUsers
            {
                OrganizationUnits = u,
                Users = users.Where(x => x.OrganizationUnitIds.Contains(u.Id)).ToList()
            }).ToList()));
        }
    }
}
