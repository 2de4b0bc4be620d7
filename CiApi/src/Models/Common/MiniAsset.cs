/*
 * Minimal asset reference: Id and Name required, Context optional.
 */
namespace CiApi.Models.Common;

public class MiniAsset
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public string? Context { get; set; }
}
