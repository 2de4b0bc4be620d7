/*
 * Exception thrown when a credential refresh through the CI API fails. It carries the package id,
 * the CiApiException (also set as the inner exception) and whether the cache judged the failure
 * terminal.
 */
using System;
using CiApi;

namespace Application.Services;

public class AwsCredentialRefreshException : Exception
{
    public AwsCredentialRefreshException(
        string uploadPackageId,
        CiApiException innerException,
        bool isTerminal)
        : base($"Failed to refresh AWS credentials for upload package '{uploadPackageId}'.", innerException)
    {
        UploadPackageId = uploadPackageId;
        CiApiException = innerException;
        IsTerminal = isTerminal;
    }

    public string UploadPackageId { get; }

    public CiApiException CiApiException { get; }

    public bool IsTerminal { get; }
}
