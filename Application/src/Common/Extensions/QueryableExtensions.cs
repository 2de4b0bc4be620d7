/*
 * Adds an ordering helper that sorts a query by one key, ascending or descending as a direction
 * value chooses.
 */
using System.Linq.Expressions;
using Application.Common.Models;

namespace Application.Common.Extensions;

public static class QueryableExtensions
{
    public static IOrderedQueryable<T> OrderByDir<T, TKey>(this IQueryable<T> source, 
        Expression<Func<T, TKey>> keySelector,
        QueryOrderDirection direction)
    {
        // Only Asc sorts ascending, and every other value, including undefined enum values, sorts
        // descending.
        return direction switch
        {
            QueryOrderDirection.Asc => source.OrderBy(keySelector),
            _ => source.OrderByDescending(keySelector)
        };
    }
}
