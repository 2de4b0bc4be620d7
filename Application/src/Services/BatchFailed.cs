/*
 * An event type that adds nothing to the shared batch event payload.
 */
namespace Application.Services;

public class BatchFailed : BatchBaseEvent
{
}
