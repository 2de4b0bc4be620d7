using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using Common;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Uploader.Exceptions;
using Uploader.Helpers;
using Uploader.Models;
using Uploader.Services;
using Uploader.Services.Models;
using Common.Http;

namespace Uploader;

/// <summary>
/// Entry point for creating uploads; disposing it releases what the uploads share.
/// </summary>
public interface ICiUploader : IDisposable
{
    IUpload CreateAssetUpload(CreateUploadRequest request, CancellationToken cancellationToken = default);
    IUpload CreateS3Upload(Models.CreateS3UploadRequest request, CancellationToken cancellationToken = default);
    void SetConfiguration(UploaderConfiguration configuration, CancellationToken cancellationToken);
    
    /// <summary>
    /// Get the total upload speed across all tasks
    /// </summary>
    /// <returns>Upload speed in bytes per second</returns>
    long GetGlobalUploadSpeed();
}

/// <summary>
/// Exposes the configured upload speed limit.
/// </summary>
public interface ICiUploaderStatus
{
    /// <summary>
    /// Get the speed limit for the upload
    /// </summary>
    /// <returns>Speed limit in bytes per second</returns>
    long Speed { get; }
}
