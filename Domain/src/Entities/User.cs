/*
 * An account keyed by CiUserId, with name parts and a normalized email.
 */
using Domain.Common;

namespace Domain.Entities;

public class User : BaseEntity
{
    public required string CiUserId { get; set; }
    public required string Name { get; set; }
    public required string FirstName { get; set; }
    public string? LastName { get; set; }
    public required string EmailNormalized { get; set; }
}
