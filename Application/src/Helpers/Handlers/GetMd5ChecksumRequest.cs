/*
 * Mediator request that returns a file's MD5 checksum. The handler passes FilePath to
 * IChecksumService and wraps the returned string in a response.
 */
using Application.Services;
using MediatR;

namespace Application.Helpers.Handlers;

public class GetMd5ChecksumRequest : IApplicationRequest<GetMd5ChecksumResponse>
{
    public string FilePath { get; set; }
    public string Id { get; set; }
}

public class GetMd5ChecksumResponse : IApplicationResponse
{
    public string Md5Checksum { get; set; }
}

public class GetMd5ChecksumRequestHandler(IChecksumService checksumService) :
    IRequestHandler<GetMd5ChecksumRequest, GetMd5ChecksumResponse>
{
    public async Task<GetMd5ChecksumResponse> Handle(GetMd5ChecksumRequest request, CancellationToken cancellationToken)
    {
        // Id is not read. Only the path selects the file, and the cancellation token is passed
        // through to the service.
        var checksum = await checksumService.GetMd5ChecksumAsync(request.FilePath, cancellationToken);

        return new GetMd5ChecksumResponse
        {
            Md5Checksum = checksum
        };
    }
}
