/*
 * Extends IRepository<TEntity> with find, get and list queries that can skip change tracking and
 * can project matched entities to another shape. The entity-returning overloads keep tracking by
 * default and pass the call to the repository's own method of the same name; only when
 * asNoTracking is true do they build an EF Core query themselves. The projection overloads always
 * build the query, starting from WithDetailsAsync when includeDetails is true or GetQueryableAsync
 * otherwise, and default to no tracking. Every method filters with the predicate before any
 * Select, so the predicate always sees the full entity.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Repositories;

public static class RepositoryHelper
{
    /// <summary>
    /// Returns null when nothing matches. With asNoTracking the result is detached, so edits to it
    /// are not saved by a later SaveChanges on the same context.
    /// </summary>
    public static async Task<TEntity?> FindAsync<TEntity>(
        this IRepository<TEntity> repository,
        Expression<Func<TEntity, bool>> predicate,
        bool includeDetails = true,
        bool asNoTracking = false,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity
    {
        if (!asNoTracking)
        {
            return await repository.FindAsync(
                predicate: predicate,
                includeDetails: includeDetails,
                cancellationToken: cancellationToken);
        }

        // WithDetailsAsync and GetQueryableAsync are called without a token, so WaitAsync lets the
        // token end the wait for the queryable.
        var query = includeDetails
            ? await repository.WithDetailsAsync().WaitAsync(cancellationToken).ConfigureAwait(false)
            : await repository.GetQueryableAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        // EF Core applies AsNoTracking to the whole query regardless of its position.
        // SingleOrDefaultAsync throws if two or more rows match.
        return await query
            .AsNoTracking()
            .Where(predicate)
            .SingleOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Returns default(TResult) when nothing matches, so for a value-type TResult such as int a
    /// missing row reads as 0. Unlike the entity overloads, asNoTracking defaults to true here.
    /// </summary>
    public static async Task<TResult?> FindAsync<TEntity, TResult>(
        this IRepository<TEntity> repository,
        Expression<Func<TEntity, bool>> predicate,
        Expression<Func<TEntity, TResult>> selector,
        bool includeDetails = true,
        bool asNoTracking = true,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity
    {
        var query = includeDetails
            ? await repository.WithDetailsAsync().WaitAsync(cancellationToken).ConfigureAwait(false)
            : await repository.GetQueryableAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        // On a projection, tracking only affects entity instances inside the selector's result. EF
        // Core does not track scalar or anonymous-type results either way.
        if (asNoTracking)
        {
            query = query.AsNoTracking();
        }

        return await query
            .Where(predicate)
            .Select(selector)
            .SingleOrDefaultAsync(cancellationToken);
    }

    public static async Task<TEntity> GetAsync<TEntity>(
        this IRepository<TEntity> repository,
        Expression<Func<TEntity, bool>> predicate,
        bool includeDetails = true,
        bool asNoTracking = false,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity
    {
        if (!asNoTracking)
        {
            return await repository.GetAsync(
                predicate: predicate,
                includeDetails: includeDetails,
                cancellationToken: cancellationToken);
        }

        var query = includeDetails
            ? await repository.WithDetailsAsync().WaitAsync(cancellationToken).ConfigureAwait(false)
            : await repository.GetQueryableAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        // SingleOrDefaultAsync throws when several rows match; no match throws the same
        // EntityNotFoundException as the tracked path, so callers need a predicate that matches
        // exactly one record.
        return await query
            .AsNoTracking()
            .Where(predicate)
            .SingleOrDefaultAsync(cancellationToken)
            ?? throw new EntityNotFoundException(typeof(TEntity));
    }

    public static async Task<TResult> GetAsync<TEntity, TResult>(
        this IRepository<TEntity> repository,
        Expression<Func<TEntity, bool>> predicate,
        Expression<Func<TEntity, TResult>> selector,
        bool includeDetails = true,
        bool asNoTracking = true,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity
    {
        var query = includeDetails
            ? await repository.WithDetailsAsync().WaitAsync(cancellationToken).ConfigureAwait(false)
            : await repository.GetQueryableAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        if (asNoTracking)
        {
            query = query.AsNoTracking();
        }

        // SingleAsync throws InvalidOperationException both when nothing matches and when several
        // rows match. This differs from the EntityNotFoundException thrown by the entity overload
        // of GetAsync.
        return await query
            .Where(predicate)
            .Select(selector)
            .SingleAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike the single-item methods, includeDetails defaults to false here, so related data loads
    /// only when requested.
    /// </summary>
    public static async Task<List<TEntity>> GetListAsync<TEntity>(
        this IRepository<TEntity> repository,
        Expression<Func<TEntity, bool>> predicate,
        bool includeDetails = false,
        bool asNoTracking = false,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity
    {
        if (!asNoTracking)
        {
            return await repository.GetListAsync(
                predicate: predicate,
                includeDetails: includeDetails,
                cancellationToken: cancellationToken);
        }

        var query = includeDetails
            ? await repository.WithDetailsAsync().WaitAsync(cancellationToken).ConfigureAwait(false)
            : await repository.GetQueryableAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        // When nothing matches, the result is an empty list, never null.
        return await query
            .AsNoTracking()
            .Where(predicate)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the query the same way as the projected FindAsync but keeps every matching row.
    /// </summary>
    public static async Task<List<TResult>> GetListAsync<TEntity, TResult>(
        this IRepository<TEntity> repository,
        Expression<Func<TEntity, bool>> predicate,
        Expression<Func<TEntity, TResult>> selector,
        bool includeDetails = false,
        bool asNoTracking = true,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity
    {
        var query = includeDetails
            ? await repository.WithDetailsAsync().WaitAsync(cancellationToken).ConfigureAwait(false)
            : await repository.GetQueryableAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        if (asNoTracking)
        {
            query = query.AsNoTracking();
        }

        return await query
            .Where(predicate)
            .Select(selector)
            .ToListAsync(cancellationToken);
    }
}
