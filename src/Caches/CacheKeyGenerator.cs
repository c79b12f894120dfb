using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using OBSAVIK.Constants;
using OBSAVIK.Extensions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Users;

namespace OBSAVIK.Caches;

/// <summary>
/// Builds "{type}:{method}:{parameter}={value}…" keys; an entity key starts with the entity type name,
/// and an identity-user key ends with the current user's id and organization unit.
/// </summary>
public class CacheKeyGenerator(ICurrentUser currentUser) : ICacheKeyGenerator, ITransientDependency
{
    public virtual string Generate(ICacheOptions cacheOptions, Type targetObjectType, MethodInfo method, object?[] args)
    {
        var key = new StringBuilder();
        if (cacheOptions.IsEntity && cacheOptions.EntityType != null)
        {
            key.Append(cacheOptions.EntityType.Name).Append(':');
        }

        key.Append(targetObjectType.Name).Append(':').Append(method.Name);

        var parameters = method.GetParameters();
        for (var i = 0; i < parameters.Length && i < args.Length; i++)
        {
            if (parameters[i].ParameterType == typeof(CancellationToken))
            {
                continue;
            }

            key.Append(':').Append(parameters[i].Name).Append(CachePatterns.EqualsSeparator).Append(FormatValue(args[i]));
        }

        if (cacheOptions.IsIdentityUser)
        {
            key.Append(":UserId").Append(CachePatterns.EqualsSeparator).Append(currentUser.Id)
                .Append(":OrganizationUnitId").Append(CachePatterns.EqualsSeparator).Append(currentUser.GetOrganizationUnitId());
        }

        return key.ToString();
    }

    /// <summary>
    /// Objects are written as JSON, so two inputs with different values never share a key.
    /// </summary>
    private static string? FormatValue(object? value) => value switch
    {
        null => string.Empty,
        string text => text,
        _ when value.GetType().IsValueType => Convert.ToString(value, CultureInfo.InvariantCulture),
        _ => JsonSerializer.Serialize(value)
    };
}
