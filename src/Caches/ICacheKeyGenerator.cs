/*
 * Builds a cache key string from the cache options, target type, method and call arguments.
 */
using System;
using System.Reflection;

namespace OBSAVIK.Caches;

public interface ICacheKeyGenerator
{
    string Generate(
        ICacheOptions cacheOptions,
        Type targetObjectType,
        MethodInfo method,
        object?[] args);
}
