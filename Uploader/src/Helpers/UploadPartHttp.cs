using Microsoft.Extensions.Logging;
using Uploader.Models;
using Uploader.Services;

namespace Uploader.Helpers;

/// <summary>
/// Shared HTTP values for S3 part uploads.
/// </summary>
internal static class UploadPartHttp
{
	/// <summary>
	/// Parts are sent as raw bytes, so every part request carries this generic binary content type.
	/// </summary>
	public const string ContentType = "application/octet-stream";
}
