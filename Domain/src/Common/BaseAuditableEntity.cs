/*
 * Base for entities that record their creator and creation time; CreatedOn defaults to the current
 * UTC time when the object is constructed.
 */
using Domain.Entities;

namespace Domain.Common;

public abstract class BaseAuditableEntity : BaseEntity
{
    public DateTime CreatedOn { get; set; } = TimeProvider.System.GetUtcNow().DateTime;
    public required long CreatedById { get; set; } 
    public User? CreatedBy { get; set; }
    public DateTime? ModifiedOn { get; set; }
}
