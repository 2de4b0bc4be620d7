/*
 * Holds one page of query results with page counters. CreateAsync fills it from a query by
 * counting all rows and then fetching only the requested page.
 */
using Microsoft.EntityFrameworkCore;

namespace Application.Common.Models;

public class PaginatedList<T>
{
    public IReadOnlyCollection<T> Items { get; }
    public int PageNumber { get; }
    public int TotalPages { get; }
    public int TotalCount { get; }

    public PaginatedList(IReadOnlyCollection<T> items, int count, int pageNumber, int pageSize)
    {
        Items = items;
        PageNumber = pageNumber;
        // For example, 45 rows at page size 20 give 2.25, which rounds up to 3 pages, and zero
        // rows give 0 pages.
        TotalPages = (int)Math.Ceiling(count / (float)pageSize);
        TotalCount = count;
    }

    public bool HasPreviousPage => PageNumber > 1;

    /// <summary>
    /// This is also false when there are no rows, because TotalPages is then 0.
    /// </summary>
    public bool HasNextPage => PageNumber < TotalPages;

    public static async Task<PaginatedList<T>> CreateAsync(IQueryable<T> source, int pageNumber, int pageSize)
    {
        var count = await source.CountAsync();
        // Page numbers start at 1, so page 3 of size 20 skips 40 rows and takes the next 20.
        var items = await source.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync();
        return new PaginatedList<T>(items, count, pageNumber, pageSize);
    }
    
    public static PaginatedList<T> Empty(int pageNumber, int pageSize) => new([], 0, pageNumber, pageSize);
}
