/*
 * Preparation stage of a batch or item: pending, preparing or ready.
 */
namespace Domain.Enums;

public enum PrepareStatus
{
    Pending, Preparing, Ready
}
