/*
 * Exception for a failed CI API call that carries the HTTP status and parsed error body, with
 * checks for specific error codes. Three subclasses separate data-transfer-limit, storage-space
 * and file-type failures.
 */
namespace Uploader.Exceptions;

using System;
using System.Net;
using Services.Models;

public class CiApiException : Exception
{
    public HttpStatusCode HttpStatusCode { get; set; }
    public CiApiErrorBody? ErrorBody { get; set; }

    public bool IsNoPartsUploadedError()
    {
        return ErrorBody?.Code == "NoPartsUploaded";
    }

    public bool IsAssetAlreadyUploadedError()
    {
        // Matches only when both the code and this exact message text agree, so any other
        // InvalidAssetState message is not treated as already uploaded.
        return ErrorBody is { Code: "InvalidAssetState", Message: "Asset is already uploaded and available." };
    }
}

public class DataTransferLimitExceededException : CiApiException;
public class InsufficientSpaceAvailableException : CiApiException;
public class InvalidFileTypeException : CiApiException;
