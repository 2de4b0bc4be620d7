/*
 * Minimal user reference; only Id is required, Name and Email optional.
 */
namespace CiApi.Models.Common;

public class MiniUser
{
    public required string Id { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
}
