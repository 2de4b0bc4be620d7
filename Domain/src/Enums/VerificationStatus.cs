/*
 * Verification stages, ending in Verified or Failed.
 */
namespace Domain.Enums;

public enum VerificationStatus
{
    Pending, Verifying, Verified, Failed
}
