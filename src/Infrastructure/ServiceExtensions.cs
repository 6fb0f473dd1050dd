/*
 * Extension methods that register the service's types in a dependency-injection container.
 * Services and repositories are found by reflection. Each concrete subclass of ServiceBase or
 * RepositoryBase in that base type's assembly is added as transient under every interface it
 * implements. TenantService and the date-time provider are added explicitly as singletons.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Mimerex.Service.Providers;
using Mimerex.Service.Providers.Implementation;
using Mimerex.Service.Repository;
using Mimerex.Service.Services;
using Mimerex.Service.Services.Implementation;

namespace Mimerex.Service.Infrastructure
{
    public static class ServiceExtensions
    {
        public static void RegisterServices(this IServiceCollection collection)
        {
            collection.AddSingleton<ITenantService, TenantService>();
            collection.RegisterAllTypesBasedOn<ServiceBase>(ServiceLifetime.Transient);
        }
        public static void RegisterProviders(this IServiceCollection collection)
        {
            collection.AddSingleton<IDateTimeProvider, SystemDateTimeProvider>();
            collection.AddHttpClient();
        }
        public static void RegisterRepos(this IServiceCollection collection)
        {
            collection.RegisterAllTypesBasedOn<RepositoryBase>(ServiceLifetime.Transient);
        }
        public static void RegisterAllTypesBasedOn<T>(this IServiceCollection collection, ServiceLifetime lifetime = ServiceLifetime.Transient)
        {
            var allEntities = typeof(T).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(T)));

            foreach (var entity in allEntities)
            {
                // GetInterfaces also returns interfaces inherited from base classes, so each one
                // becomes a registration. A class that implements no interface is not registered
                // at all.
                foreach (var @interface in entity.GetInterfaces())
                {
                    // Add does not replace earlier entries, so two classes implementing one
                    // interface are both registered, and a single dependency resolves to the last
                    // one added.
                    collection.Add(new ServiceDescriptor(@interface, entity, lifetime));
                }
            }
        }
    }
}
