/*
 * Adds ordering by a chosen field and direction to a query of content rows, and returns an
 * IQueryable so the sort can run in the data source.
 */
namespace Application.WatchFolders.Queries;

public static class WatchFolderQueryExtensions
{
    public static IQueryable<ContentItemDto> OrderByField(this IQueryable<ContentItemDto> query, QueryOrderField orderBy, QueryOrderDirection direction)
    {
        // Any pair not listed falls back to newest CreatedOn first, the same as the query
        // defaults.
        return (orderBy, direction) switch
        {
            (QueryOrderField.CreatedOn, QueryOrderDirection.Asc) => query.OrderBy(x => x.CreatedOn),
            (QueryOrderField.CreatedOn, QueryOrderDirection.Desc) => query.OrderByDescending(x => x.CreatedOn),
            (QueryOrderField.Name, QueryOrderDirection.Asc) => query.OrderBy(x => x.Name),
            (QueryOrderField.Name, QueryOrderDirection.Desc) => query.OrderByDescending(x => x.Name),
            (QueryOrderField.Size, QueryOrderDirection.Asc) => query.OrderBy(x => x.Size),
            (QueryOrderField.Size, QueryOrderDirection.Desc) => query.OrderByDescending(x => x.Size),
            _ => query.OrderByDescending(x => x.CreatedOn)
        };
    }
}
