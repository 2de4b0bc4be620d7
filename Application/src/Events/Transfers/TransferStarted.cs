/*
 * Transfer lifecycle events covering start, file transferred, failure, verification failure or
 * completion, and completion. All share one base carrying batch, item, name, size and direction.
 */
using Domain.Common;
using Domain.Enums;

namespace Application.Events.Transfers;

/// <summary>
/// Subclasses add no members, so the concrete type alone tells handlers which stage occurred.
/// </summary>
public abstract class TransferEventBase : BaseEvent
{
    public required long BatchId { get; set; }
    public required long BatchItemId { get; set; }
    public required string Name { get; set; }
    public required long Size { get; set; }
    public required TransferDirection Direction { get; set; }
}

public class TransferStarted: TransferEventBase
{
}

public class FileTransferred : TransferEventBase
{
}

public class TransferFailed : TransferEventBase
{
}

public class TransferVerificationFailed : TransferEventBase
{
}

public class TransferVerificationCompleted : TransferEventBase
{
}

public class TransferCompleted : TransferEventBase
{
}
