namespace Application.Common.Interfaces;

public interface ICredentialsService
{
    /// <summary>
    /// Asynchronous, so the implementation may refresh the token before returning it.
    /// </summary>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    void SetCredentials(SetCredentialsRequest request);
}
