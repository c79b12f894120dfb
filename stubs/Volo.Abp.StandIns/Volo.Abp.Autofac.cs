// Stand-in for ABP's Volo.Abp.Autofac and Volo.Abp.Castle.Core packages (not served here): a service
// provider factory that runs the OnRegistered actions and wraps each interface service that collected
// ABP interceptors in a Castle DynamicProxy. Hosts turn it on with UseAutofac(), as ABP hosts do; it
// uses Microsoft's container, not Autofac. Plain code, not ABP itself.

using Castle.DynamicProxy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Reflection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DynamicProxy;

namespace Volo.Abp.Autofac
{
    public static class AbpAutofacExtensions
    {
        public static void UseAutofac(this AbpApplicationCreationOptions options) =>
            options.Services.AddSingleton<IServiceProviderFactory<IServiceCollection>>(new AbpInterceptingServiceProviderFactory());

        public static IHostBuilder UseAutofac(this IHostBuilder hostBuilder) =>
            hostBuilder.UseServiceProviderFactory(new AbpInterceptingServiceProviderFactory());
    }

    public class AbpInterceptingServiceProviderFactory : IServiceProviderFactory<IServiceCollection>
    {
        private static readonly ProxyGenerator ProxyGenerator = new();

        public IServiceCollection CreateBuilder(IServiceCollection services) => services;

        public IServiceProvider CreateServiceProvider(IServiceCollection services)
        {
            var actions = services.GetRegistrationActionList();
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                // Only interface services with a closed implementation type are proxied here.
                // Keyed, factory and instance registrations and class services get no
                // interceptors, whereas ABP's Autofac integration also intercepts class services
                // through class proxies.
                if (descriptor.IsKeyedService || !descriptor.ServiceType.IsInterface ||
                    descriptor.ImplementationType is not { ContainsGenericParameters: false } implementationType)
                {
                    continue;
                }

                var context = new OnServiceRegistredContext(descriptor.ServiceType, implementationType, null);
                foreach (var action in actions)
                {
                    action(context);
                }

                if (context.Interceptors.Count == 0)
                {
                    continue;
                }

                var interceptorTypes = context.Interceptors.ToArray();
                services[i] = ServiceDescriptor.Describe(descriptor.ServiceType, provider => ProxyGenerator.CreateInterfaceProxyWithTarget(
                        descriptor.ServiceType,
                        ActivatorUtilities.CreateInstance(provider, implementationType),
                        interceptorTypes
                            .Select(type => new AbpAsyncInterceptorAdapter((IAbpInterceptor)provider.GetRequiredService(type)).ToInterceptor())
                            .ToArray()),
                    descriptor.Lifetime);
            }

            return services.BuildServiceProvider();
        }
    }

    /// <summary>Runs an ABP interceptor for a Castle invocation.</summary>
    public class AbpAsyncInterceptorAdapter(IAbpInterceptor interceptor) : AsyncInterceptorBase
    {
        protected override async Task InterceptAsync(IInvocation invocation, IInvocationProceedInfo proceedInfo, Func<IInvocation, IInvocationProceedInfo, Task> proceed)
        {
            await interceptor.InterceptAsync(new MethodInvocation(invocation, async () =>
            {
                await proceed(invocation, proceedInfo);
                return null;
            }));
        }

        /// <summary>For a Task method, ReturnValue holds the awaited result, as the interceptor leaves it.</summary>
        protected override async Task<TResult> InterceptAsync<TResult>(IInvocation invocation, IInvocationProceedInfo proceedInfo, Func<IInvocation, IInvocationProceedInfo, Task<TResult>> proceed)
        {
            var methodInvocation = new MethodInvocation(invocation, async () => await proceed(invocation, proceedInfo));
            await interceptor.InterceptAsync(methodInvocation);
            return (TResult)methodInvocation.ReturnValue!;
        }

        private sealed class MethodInvocation(IInvocation invocation, Func<Task<object?>> proceed) : IAbpMethodInvocation
        {
            public object[] Arguments => invocation.Arguments;
            public IReadOnlyDictionary<string, object> ArgumentsDictionary => Method.GetParameters()
                .Select((parameter, index) => (parameter.Name!, invocation.Arguments[index]))
                .ToDictionary(x => x.Item1, x => x.Item2);
            public Type[] GenericArguments => invocation.GenericArguments ?? [];
            public object TargetObject => invocation.InvocationTarget;
            public MethodInfo Method => invocation.MethodInvocationTarget;
            public object? ReturnValue { get; set; }

            public async Task ProceedAsync() => ReturnValue = await proceed();
        }
    }
}
