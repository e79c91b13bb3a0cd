/*
 * Adds SQS sending and listening to a dependency injection container. AddSqsClient registers one
 * shared ISqsClient, either SqsClient or a caller-supplied type. SqsClient also needs
 * IOptions<SqsConfiguration> registered elsewhere. AddSqsListener registers MediatR handlers if
 * asked, the name-to-type resolver, the assemblies that resolver scans, and the listener as a
 * hosted service.
 */
namespace TelleRo.AmazonExtensions.Sqs
{
    using MediatR;
    using Microsoft.Extensions.DependencyInjection;
    using System.Reflection;

    /// <summary>
    /// Defines the <see cref="ServiceCollectionExtensions" />
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddSqsClient(this IServiceCollection services)
        {
            // As a singleton, one SqsClient and its queue URL cache are shared by every consumer.
            return services.AddSingleton<ISqsClient, SqsClient>();
        }

        public static IServiceCollection AddSqsClient<T>(this IServiceCollection services)
            where T : class, ISqsClient
        {
            return services.AddSingleton<ISqsClient, T>();
        }


        /// <summary>
        /// The AddSqsListener
        /// </summary>
        /// <param name="services">The services<see cref="IServiceCollection"/></param>
        /// <param name="assembly">The assembly<see cref="Assembly"/></param>
        /// <returns>The <see cref="IServiceCollection"/></returns>
        public static IServiceCollection AddSqsListener(this IServiceCollection services, Assembly assembly, bool addMediatr = true)
        {
            // Wraps the single assembly in an array and uses the same registration path.
            return services.AddSqsListener(new[] { assembly }, addMediatr);
        }

        /// <summary>
        /// The AddSqsListener
        /// </summary>
        /// <param name="services">The services<see cref="IServiceCollection"/></param>
        /// <param name="assemblies">The assemblies<see cref="Assembly[]"/></param>
        /// <returns>The <see cref="IServiceCollection"/></returns>
        public static IServiceCollection AddSqsListener(this IServiceCollection services, Assembly[] assemblies, bool addMediatr = true)
        {
            if (addMediatr)
            {
                // Pass addMediatr as false when MediatR is already registered for these assemblies
                // elsewhere.
                services.AddMediatR(assemblies);
            }
            services.AddSingleton<IHandlerArgumentResolver, HandlerArgumentResolver>();

            // The resolver reads Assemblies in its constructor. The options delegate runs when the
            // options are first resolved, so it does not matter whether this call comes before or
            // after the resolver is registered.
            services.Configure<SqsHandlerArgumentResolverConfiguration>(o =>
            {
                o.Assemblies = assemblies;
            });
            // The listener starts and stops with the host. It is added last so that the services
            // it needs are registered in the same call.
            return services.AddHostedService<SqsListener>();
        }
    }
}
