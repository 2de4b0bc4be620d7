/*
 * One page of list results; Items defaults to an empty list, not null.
 */
namespace CiApi.Models.Common;

public class CiApiListResponse<T> where T : class
{
    public long Count { get; set; }
    public long Limit { get; set; }
    public long Offset { get; set; }
    public List<T> Items { get; set; } = [];
}
