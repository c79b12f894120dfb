/*
 * Intercepts proxied calls and serves their results from a memory, distributed or hybrid cache
 * chosen by a CacheResponseAttribute on the method. InterceptAsync skips caching for methods with
 * no result, for requests carrying the bypass header and for methods without the attribute.
 * Otherwise it builds a key, finds the call's cancellation token and dispatches on the return
 * shape: Task<T>, ValueTask<T> or a plain value. Each shape reaches a generic helper closed over
 * the result type by reflection, and all helpers meet in GetOrStoreBoxAsync, whose factory runs
 * the real method and unwraps its return value.
 */
using Microsoft.AspNetCore.Http;
using OBSAVIK.Constants;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DynamicProxy;

namespace OBSAVIK.Caches;

public sealed class CachedResponseInterceptor : AbpInterceptor
{
  /// <summary>
  /// Open generic definitions, closed with MakeGenericMethod over a result type that is only known
  /// at runtime from the intercepted signature.
  /// </summary>
  private static readonly MethodInfo GetOrStoreTaskResultMethodDefinition = typeof(CachedResponseInterceptor)
    .GetMethod(nameof(GetOrStoreTaskResultAsync), BindingFlags.Instance | BindingFlags.NonPublic);

  private static readonly MethodInfo GetOrStoreValueTaskResultMethodDefinition = typeof(CachedResponseInterceptor)
    .GetMethod(nameof(GetOrStoreValueTaskResultAsync), BindingFlags.Instance | BindingFlags.NonPublic);

  private static readonly MethodInfo GetOrStoreSynchronousResultMethodDefinition = typeof(CachedResponseInterceptor)
    .GetMethod(nameof(GetOrStoreSynchronousResultAsync), BindingFlags.Instance | BindingFlags.NonPublic);

  /// <summary>
  /// Closed methods keyed by result type, one table per return shape, so MakeGenericMethod runs
  /// once per type; these static tables are shared by all interceptor instances.
  /// </summary>
  private static readonly ConcurrentDictionary<Type, MethodInfo> TaskResultInvokerMethods = new();
  private static readonly ConcurrentDictionary<Type, MethodInfo> ValueTaskResultInvokerMethods = new();
  private static readonly ConcurrentDictionary<Type, MethodInfo> SynchronousResultInvokerMethods = new();

  // Cache for method attribute to avoid repeated reflection lookups
  private static readonly ConditionalWeakTable<MethodInfo, CacheResponseAttribute?> MethodAttributeCache = new();

  // Cached CancellationToken type
  private static readonly Type CancellationTokenType = typeof(CancellationToken);

  // Cache for CancellationToken parameter index
  private static readonly ConcurrentDictionary<MethodInfo, int> CancellationTokenIndexCache = new();

  /// <summary>
  /// Handed to the CacheExtensions helpers; the key generator below is used only when the attribute
  /// gives neither a fixed key nor a key delegate.
  /// </summary>
  private IServiceProvider _serviceProvider;
  private ICacheKeyGenerator _cacheKeyGenerator;
  private IHttpContextAccessor _httpContextAccessor;

  public CachedResponseInterceptor(
    IServiceProvider serviceProvider,
    ICacheKeyGenerator cacheKeyGenerator,
    IHttpContextAccessor httpContextAccessor )
  {
    _serviceProvider = serviceProvider;
    _cacheKeyGenerator = cacheKeyGenerator;
    _httpContextAccessor = httpContextAccessor;
  }

  /// <summary>
  /// Extracts the CancellationToken from method arguments, caching its parameter index.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static CancellationToken ExtractCancellationToken(IAbpMethodInvocation invocation)
  {
    // Use cached index if available
    var cachedIndex = CancellationTokenIndexCache.GetOrAdd(invocation.Method, method =>
    {
      // Only the first parameter whose type is exactly CancellationToken counts; a
      // CancellationToken? parameter does not match.
      var methodParameters = method.GetParameters();
      for (var i = 0; i < methodParameters.Length; i++)
      {
        if (methodParameters[i].ParameterType == CancellationTokenType)
        {
          return i;
        }
      }
      return -1; // Not found
    });

    // For (string id, CancellationToken ct) the index is 1 and Arguments[1] is returned; -1 or a
    // short argument array falls through to None.
    if (cachedIndex >= 0 && cachedIndex < invocation.Arguments.Length)
    {
      if (invocation.Arguments[cachedIndex] is CancellationToken t)
      {
        return t;
      }
    }

    return CancellationToken.None;
  }

  /// <summary>
  /// Checks if method returns void/Task/ValueTask (no result to cache).
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static bool MethodHasNoResult(MethodInfo method)
  {
    var returnType = method.ReturnType;
    return returnType == typeof(void) ||
           returnType == typeof(Task) ||
           returnType == typeof(ValueTask);
  }

  /// <summary>
  /// Gets CacheResponseAttribute from the method being intercepted.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static CacheResponseAttribute? GetMethodAttribute(MethodInfo method)
  {
    // The result is remembered per MethodInfo, including null for methods without the attribute;
    // inherit: true also finds it on an overridden base method.
    return MethodAttributeCache.GetValue(method, m => 
      m.GetCustomAttribute<CacheResponseAttribute>(inherit: true));
  }

  /// <summary>
  /// Checks if return type is Task&lt;T&gt; and extracts T.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static bool TryGetTaskResultType(Type returnType, out Type resultType)
  {
    if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
    {
      resultType = returnType.GetGenericArguments()[0];
      return true;
    }
    resultType = null;
    return false;
  }

  /// <summary>
  /// Checks if return type is ValueTask&lt;T&gt; and extracts T.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static bool TryGetValueTaskResultType(Type returnType, out Type resultType)
  {
    if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(ValueTask<>))
    {
      resultType = returnType.GetGenericArguments()[0];
      return true;
    }
    resultType = null;
    return false;
  }

  public override async Task InterceptAsync( IAbpMethodInvocation invocation )
  {
    // Early exit: cache can't store void/Task/ValueTask responses
    if (MethodHasNoResult(invocation.Method))
    {
      await invocation.ProceedAsync();
      return;
    }

    // Early exit: check bypass header
    if (_httpContextAccessor.HttpContext?.Request.Headers[HeaderNames.BypassCache].Count > 0)
    {
      // Any value for the bypass header skips the cache; with no current HttpContext the lifted
      // comparison is false, so calls outside a request still use the cache.
      await invocation.ProceedAsync();
      return;
    }

    // Get attribute from cache
    var options = GetMethodAttribute(invocation.Method);

    if (options == null)
    {
      await invocation.ProceedAsync();
      return;
    }

    // The concrete target type is preferred for key generation. The key then comes from the fixed
    // CacheKey, else the attribute's delegate over the raw arguments, else the injected generator,
    // so a fixed CacheKey makes every argument set share one entry.
    var implementationType = invocation.TargetObject?.GetType()
      ?? invocation.Method.DeclaringType
      ?? typeof(object);

    // Build cache key
    var cacheKey = options.CacheKey
      ?? options.CacheKeyGenerator?.Invoke(invocation.Arguments)
      ?? _cacheKeyGenerator.Generate(options, implementationType, invocation.Method, invocation.Arguments);

    // Extract CancellationToken from arguments (cached lookup)
    var cancellationToken = ExtractCancellationToken(invocation);

    // Determine return type and invoke appropriate handler
    if (TryGetTaskResultType(invocation.Method.ReturnType, out var taskResultType))
    {
      // The cached Task is awaited here and its result handed back, since for a Task method the
      // adapter takes ReturnValue itself as the method's result.
      var task = (Task)InvokeCachedTaskResult(taskResultType, invocation, options, cacheKey, cancellationToken);
      await task;
      // The task has completed after the await, so reading Result through reflection does not
      // block; reflection is needed because TResult is only a Type here.
      invocation.ReturnValue = task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task);
      return;
    }

    if (TryGetValueTaskResultType(invocation.Method.ReturnType, out var valueTaskResultType))
    {
      // The ValueTask<TResult> from the generic helper becomes the return value without being
      // awaited here.
      invocation.ReturnValue = InvokeCachedValueTaskResult(valueTaskResultType, invocation, options, cacheKey, cancellationToken);
      return;
    }

    // Any other return type is treated as a plain value, which the helper boxes into Task<object>
    // so it can be awaited without knowing its type.
    var result = await InvokeCachedSynchronousResult(invocation.Method.ReturnType, invocation, options, cacheKey, cancellationToken);
    invocation.ReturnValue = result;
  }

  private object InvokeCachedTaskResult(Type resultType, IAbpMethodInvocation invocation, CacheResponseAttribute options, string cacheKey, CancellationToken cancellationToken)
  {
    return TaskResultInvokerMethods.GetOrAdd(resultType, type =>
      GetOrStoreTaskResultMethodDefinition.MakeGenericMethod(type))
      .Invoke(this, new object[] { invocation, options, cacheKey, cancellationToken });
  }

  private object InvokeCachedValueTaskResult(Type resultType, IAbpMethodInvocation invocation, CacheResponseAttribute options, string cacheKey, CancellationToken cancellationToken)
  {
    return ValueTaskResultInvokerMethods.GetOrAdd(resultType, type =>
      GetOrStoreValueTaskResultMethodDefinition.MakeGenericMethod(type))
      .Invoke(this, new object[] { invocation, options, cacheKey, cancellationToken });
  }

  private async Task<object> InvokeCachedSynchronousResult(Type resultType, IAbpMethodInvocation invocation, CacheResponseAttribute options, string cacheKey, CancellationToken cancellationToken)
  {
    return await (Task<object>)SynchronousResultInvokerMethods.GetOrAdd(resultType, type =>
      GetOrStoreSynchronousResultMethodDefinition.MakeGenericMethod(type))
      .Invoke(this, new object[] { invocation, options, cacheKey, cancellationToken });
  }

  /// <summary>
  /// The factory calls ProceedAsync only when the cache invokes it; ReturnValue then holds the real
  /// Task&lt;TResult&gt;, which UnwrapReturnValueAsync awaits.
  /// </summary>
  private Task<TResult> GetOrStoreTaskResultAsync<TResult>( IAbpMethodInvocation invocation, CacheResponseAttribute options, string cacheKey, CancellationToken cancellationToken ) =>
    GetOrStoreAsync<TResult>(options, cacheKey, async () =>
    {
      await invocation.ProceedAsync();
      return await UnwrapReturnValueAsync<TResult>(invocation.ReturnValue);
    }, cancellationToken);

  private ValueTask<TResult> GetOrStoreValueTaskResultAsync<TResult>( IAbpMethodInvocation invocation, CacheResponseAttribute options, string cacheKey, CancellationToken cancellationToken ) =>
    new(GetOrStoreAsync<TResult>(options, cacheKey, async () =>
    {
      await invocation.ProceedAsync();
      return await UnwrapReturnValueAsync<TResult>(invocation.ReturnValue);
    }, cancellationToken));

  /// <summary>
  /// Awaiting inside an async Task&lt;object&gt; boxes the TResult, giving
  /// InvokeCachedSynchronousResult a type it can cast to.
  /// </summary>
  private async Task<object> GetOrStoreSynchronousResultAsync<TResult>( IAbpMethodInvocation invocation, CacheResponseAttribute options, string cacheKey, CancellationToken cancellationToken ) =>
    await GetOrStoreAsync<TResult>(options, cacheKey, async () =>
      {
        await invocation.ProceedAsync();
        return await UnwrapReturnValueAsync<TResult>(invocation.ReturnValue);
      }, cancellationToken);

  /// <summary>
  /// Each result is stored inside this reference object, so the stored value is never null itself,
  /// even when the method returns null or a value type.
  /// </summary>
  private sealed class CacheInvocationResultBox<T>
  {
    public T Value { get; init; } = default!;
  }

  /// <summary>
  /// Because this method is async, any exception from GetOrStoreBoxAsync, including the
  /// invalid-kind throw, is captured in the returned task and surfaces where it is awaited, not
  /// from the reflective Invoke.
  /// </summary>
  private async Task<TResult> GetOrStoreAsync<TResult>(
    CacheResponseAttribute options,
    string cacheKey,
    Func<Task<TResult>> factory,
    CancellationToken cancellationToken) =>
      (await GetOrStoreBoxAsync(options, cacheKey, factory, cancellationToken)).Value;

  private Task<CacheInvocationResultBox<TResult>> GetOrStoreBoxAsync<TResult>(
    CacheResponseAttribute options,
    string cacheKey,
    Func<Task<TResult>> factory,
    CancellationToken cancellationToken)
  {
    // The box is built only after the real result arrives, so a faulted factory produces no box.
    Func<Task<CacheInvocationResultBox<TResult>>> boxFactory =
      async () => new CacheInvocationResultBox<TResult> { Value = await factory() };

    // Memory uses MemoryExpiry, Distributed uses DistributedExpiry with UseRawKey choosing the
    // unhashed helper, and Hybrid passes both; shouldStore is null in every branch.
    return options.Kind switch
      {
        CacheKind.Memory => CacheExtensions.MemoryCache.GetOrStoreCacheAsync(
          _serviceProvider,
          cacheKey,
          boxFactory,
          options.MemoryExpiry,
          shouldStore: null,
          cancellationToken),
        CacheKind.Distributed => options.UseRawKey
          ? CacheExtensions.DistributedCache.GetOrStoreUnhashedCacheAsync(
              _serviceProvider,
              cacheKey,
              boxFactory,
              options.DistributedExpiry,
              shouldStore: null,
              cancellationToken)
          : CacheExtensions.DistributedCache.GetOrStoreCacheAsync(
              _serviceProvider,
              cacheKey,
              boxFactory,
              options.DistributedExpiry,
              shouldStore: null,
              cancellationToken),
        CacheKind.Hybrid => CacheExtensions.HybridCache.GetOrStoreCacheAsync(
          _serviceProvider,
          cacheKey,
          boxFactory,
          options.MemoryExpiry,
          options.DistributedExpiry,
          shouldStore: null,
          cancellationToken),
        _ => throw new ArgumentOutOfRangeException(nameof(options.Kind), options.Kind, ErrorMessages.InvalidCacheKind)
      };
  }

  /// <summary>
  /// Arms are tried in order: an awaited Task&lt;TResult&gt; or ValueTask&lt;TResult&gt;, a value
  /// already of type TResult, then null mapped to default when TResult admits null; anything else
  /// reaches the final cast.
  /// </summary>
  private static async Task<TResult> UnwrapReturnValueAsync<TResult>( object returnValue )
  {
    return returnValue switch
    {
        Task<TResult> task => await task,
        ValueTask<TResult> valueTask => await valueTask,
        TResult result => result,
        null when default(TResult) is null => default!,
        _ => (TResult)returnValue,
    };
  }
}
