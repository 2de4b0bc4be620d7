/*
 * Serves the LocalApi transfer status queries over HTTP as read-only JSON routes. The first
 * registration method puts the options and a hosted service into one service collection. The
 * second gives the web collection routing plus a default CORS policy that admits only the
 * configured origins and GET. UseLocalTransferStatusApi then sets up the pipeline, and each route
 * fills in query defaults and passes the query to SendAsync, which runs it through MediatR in a
 * fresh scope of the parent factory.
 */
using System.Text.Json;
using Application.Common.Models;
using Application.LocalApi.Queries;
using Domain.Enums;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace IpcServer.LocalApi;

/// <summary>
/// The local transfer status HTTP API: three GET routes that send the LocalApi queries through a
/// scope of the main host, so they read its database and its signed-in user.
/// </summary>
public static class LocalTransferStatusApi
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading, and every response of
    /// SendAsync uses these options.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    public static void AddLocalTransferStatusApi(IServiceCollection services, LocalApiOptions options)
    {
        services.AddSingleton(options);
        services.AddHostedService<LocalApiHostedService>();
    }

    public static void AddLocalTransferStatusApiWebServices(IServiceCollection services, LocalApiOptions options)
    {
        services.AddRouting();
        services.AddCors(cors => cors.AddDefaultPolicy(policy =>
            policy.WithOrigins([.. options.AllowedOrigins]).AllowAnyHeader().WithMethods("GET")));
    }

    public static void UseLocalTransferStatusApi(IApplicationBuilder app, IServiceScopeFactory parentScopeFactory, LocalApiOptions options)
    {
        // Routing must run before CORS and the endpoints, so that the default policy is applied to
        // the matched route.
        app.UseRouting();
        app.UseCors();
        // With no pageSize a page holds 25 items, and any size above MaxPageSize, the default
        // included, is cut to it; pageNumber defaults to 1 but is not bounded.
        app.UseEndpoints(endpoints =>
        {
            // GET /transfers?status=InProgress&transferDirection=Upload&batchId=1&pageNumber=1&pageSize=25
            endpoints.MapGet("/transfers", (TransferStatus[]? status, TransferDirection? transferDirection, long? batchId,
                    long? batchItemId, string? ciAssetId, string? integrationInvocationRequestId,
                    string? integrationInvocationClientRequestId, int? pageNumber, int? pageSize,
                    QueryOrderField? orderBy, QueryOrderDirection? orderDirection) =>
                SendAsync(parentScopeFactory, new GetLocalTransferStatusesQuery(
                    status?.ToList(), transferDirection, batchId, batchItemId, ciAssetId,
                    integrationInvocationRequestId, integrationInvocationClientRequestId,
                    pageNumber ?? 1, Math.Min(pageSize ?? 25, LocalApiOptions.MaxPageSize),
                    orderBy ?? QueryOrderField.CreatedOn, orderDirection ?? QueryOrderDirection.Desc)));

            // GET /transfers/assets?ids=a&ids=b
            endpoints.MapGet("/transfers/assets", (string[]? ids) =>
                SendAsync(parentScopeFactory, new GetLocalTransferStatusesByAssetIdsQuery(ids ?? [])));

            // GET /transfers/contents?assetIds=a&folderIds=f
            endpoints.MapGet("/transfers/contents", (string[]? assetIds, string[]? folderIds) =>
                SendAsync(parentScopeFactory, new GetLocalTransferStatusesByContentIdsQuery(assetIds ?? [], folderIds ?? [])));
        });
    }

    private static async Task<IResult> SendAsync<TResponse>(IServiceScopeFactory parentScopeFactory, IRequest<TResponse> query)
    {
        // Results.Json writes the response only after this scope is disposed, so the query result
        // must not rely on scoped services.
        await using var scope = parentScopeFactory.CreateAsyncScope();
        var response = await scope.ServiceProvider.GetRequiredService<ISender>().Send(query);
        return Results.Json(response, JsonOptions);
    }
}
