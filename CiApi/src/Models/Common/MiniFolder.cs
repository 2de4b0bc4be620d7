/*
 * Minimal folder reference; only Id is required, Name may be null.
 */
namespace CiApi.Models.Common;

public class MiniFolder
{
    public required string Id { get; set; }
    public string? Name { get; set; }
    public string? Context { get; set; }
}
