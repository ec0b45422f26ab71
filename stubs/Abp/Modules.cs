// Stand-in for the ABP modules that are not served here. AbpStandInModule registers the stand-in services and does
// the property injection that ABP gets from Autofac; the other modules serve nothing the program calls and are empty.
using System.Reflection;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Modularity;

namespace Volo.Abp
{
    public class AbpStandInModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.TryAddTransient<IAbpLazyServiceProvider, AbpLazyServiceProvider>();
            services.TryAddTransient(typeof(IDataFilter<>), typeof(DataFilter<>));
            services.AddDistributedMemoryCache();
            services.TryAddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            services.TryAddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
            services.AddHttpClient();
        }

        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            var handlers = new HandlerRegistry();
            var jobs = new JobTypes();
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                var type = descriptor.ImplementationType;
                if (type == null || descriptor.IsKeyedService || type.IsGenericTypeDefinition) continue;
                if (typeof(IEventHandler).IsAssignableFrom(type) && !handlers.HandlerTypes.Contains(type)) handlers.HandlerTypes.Add(type);
                if (type.GetInterfaces().Any(t => t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(IAsyncBackgroundJob<>) || t.GetGenericTypeDefinition() == typeof(IBackgroundJob<>))) && !jobs.Types.Contains(type))
                    jobs.Types.Add(type);
                if (!IsConventional(type)) continue;
                var injectable = InjectableProperties(type);
                if (injectable.Length == 0) continue;
                services[i] = ServiceDescriptor.Describe(descriptor.ServiceType, sp =>
                {
                    var instance = ActivatorUtilities.CreateInstance(sp, type);
                    InjectProperties(instance, injectable, sp);
                    return instance;
                }, descriptor.Lifetime);
            }
            services.AddSingleton(handlers);
            services.AddSingleton(jobs);
        }

        private static bool IsConventional(Type type) =>
            typeof(ITransientDependency).IsAssignableFrom(type) || typeof(ISingletonDependency).IsAssignableFrom(type) || typeof(IScopedDependency).IsAssignableFrom(type);

        /// <summary>
        /// Only properties of interface type or of a type from a Microsoft.Extensions namespace are
        /// filled here. ABP's Autofac-based injection sets any public settable property whose type
        /// the container can resolve.
        /// </summary>
        private static PropertyInfo[] InjectableProperties(Type type) => type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanWrite && p.SetMethod!.IsPublic && p.GetIndexParameters().Length == 0
                && (p.PropertyType.IsInterface || p.PropertyType.Namespace?.StartsWith("Microsoft.Extensions") == true)
                && p.GetCustomAttribute<DisablePropertyInjectionAttribute>() == null)
            .ToArray();

        /// <summary>Sets each public settable property whose type the container serves, as ABP's property injection does.</summary>
        public static void InjectProperties(object instance, PropertyInfo[] properties, IServiceProvider sp)
        {
            foreach (var property in properties)
            {
                var value = sp.GetService(property.PropertyType);
                if (value != null) property.SetValue(instance, value);
            }
        }
    }

    [DependsOn(typeof(AbpStandInModule))] public class AbpDddDomainModule : AbpModule { }
    [DependsOn(typeof(AbpStandInModule))] public class AbpDddApplicationModule : AbpModule { }
    [DependsOn(typeof(AbpStandInModule))] public class AbpDddApplicationContractsModule : AbpModule { }
    [DependsOn(typeof(AbpStandInModule))] public class AbpEntityFrameworkCoreModule : AbpModule { }
}

namespace Volo.Abp.AutoMapper { [DependsOn(typeof(AbpStandInModule))] public class AbpAutoMapperModule : AbpModule { } }
namespace Volo.Abp.Caching { [DependsOn(typeof(AbpStandInModule))] public class AbpCachingModule : AbpModule { } }
namespace Volo.Abp.BackgroundWorkers { [DependsOn(typeof(AbpStandInModule))] public class AbpBackgroundWorkersModule : AbpModule { } }
namespace Volo.Abp.BackgroundJobs { [DependsOn(typeof(AbpStandInModule))] public class AbpBackgroundJobsModule : AbpModule { } }
namespace Volo.Abp.EventBus { [DependsOn(typeof(AbpStandInModule))] public class AbpEventBusModule : AbpModule { } }
namespace Volo.Abp.Account { [DependsOn(typeof(AbpStandInModule))] public class AbpAccountApplicationModule : AbpModule { } }
namespace Volo.Abp.Identity { [DependsOn(typeof(AbpStandInModule))] public class AbpIdentityApplicationModule : AbpModule { } }
namespace Volo.Abp.PermissionManagement { [DependsOn(typeof(AbpStandInModule))] public class AbpPermissionManagementApplicationModule : AbpModule { } }
namespace Volo.Abp.TenantManagement { [DependsOn(typeof(AbpStandInModule))] public class AbpTenantManagementApplicationModule : AbpModule { } }
namespace Volo.Abp.FeatureManagement { [DependsOn(typeof(AbpStandInModule))] public class AbpFeatureManagementApplicationModule : AbpModule { } }
