/*
 * Base class for the module's application services: it sets the localization resource and lazily
 * resolves a JSON serializer, an organization-unit lookup service and the module options.
 * Organization units with their users are cached in a list on the instance. The two lookup methods
 * first fill that cache, then look for the unit whose user list contains the current user.
 */
using DataPipeline.Application.Contracts.OrgaizationUnits;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;
using Jalrinix.SparePart.Localization;
using Volo.Abp.Data;
using Volo.Abp.Users;
using Volo.Abp.ObjectMapping;
using Volo.Abp.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Linq.Dynamic.Core;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Json;

namespace Jalrinix.SparePart
{
    public abstract class SparePartAppService : ApplicationService
    {
        protected IJsonSerializer JsonSerializer => LazyServiceProvider.LazyGetRequiredService<IJsonSerializer>();
        protected IHdOrganizationUnitLookupAppService OrganizationUnitAppService => LazyServiceProvider.LazyGetRequiredService<IHdOrganizationUnitLookupAppService>();
        protected SparePartOptions Options => LazyServiceProvider.LazyGetRequiredService<IOptions<SparePartOptions>>().Value;

        protected List<OrganizationUnitWithUsers> OrganizationUnits { get; set; } = new List<OrganizationUnitWithUsers>(); 
        protected SparePartAppService()
        {
            LocalizationResource = typeof(SparePartResource);
        }
        /// <summary>
        /// The lookup service is called on every call, but its items are copied in only while the
        /// list is empty, so later calls keep the first result.
        /// </summary>
        protected async Task LoadOrganizationUnits()
        {
           var list= await OrganizationUnitAppService.GetAllOrganizationUnitsWithUsersAsync();
            if (!OrganizationUnits.Any())
            {
                OrganizationUnits.AddRange(list.Items);
            }
           
        }

        /// <summary>
        /// Returns null when no cached unit lists the current user among its users.
        /// </summary>
        protected async Task<Guid?> GetCurrentOrganizationUnitId()
        {
            await LoadOrganizationUnits();
            var uid =CurrentUser.GetId();
            return OrganizationUnits.FirstOrDefault(x=>x.Users.Any(u=>u.Id==uid))?.OrganizationUnits.Id;
        }
        /// <summary>
        /// When the current user belongs to no unit, the Id of the first cached unit is returned
        /// instead.
        /// </summary>
        protected async Task<Guid> GetCurrentOrganizationUnitIdOrFirst()
        {
            await LoadOrganizationUnits();
            var uid = CurrentUser.GetId();
            return OrganizationUnits.FirstOrDefault(x => x.Users.Any(u => u.Id == uid))?.OrganizationUnits.Id
                ?? OrganizationUnits.FirstOrDefault().OrganizationUnits.Id;
        }

    }
}
