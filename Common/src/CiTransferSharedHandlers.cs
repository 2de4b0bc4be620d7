/*
 * Provides one process-wide SocketsHttpHandler for clients to share, so they use a single
 * connection pool with up to 1000 connections per server. It sends HTTP/2 keep-alive pings while
 * requests are active and recycles connections after 15 minutes.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Common
{

    public static class CiTransferSharedHandlers
    {
        public static readonly SocketsHttpHandler SharedPrimaryHandler = new()
        {
            MaxConnectionsPerServer = 1000,
            EnableMultipleHttp2Connections = true,
            KeepAlivePingDelay = TimeSpan.FromSeconds(15),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(5),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
            PooledConnectionLifetime = TimeSpan.FromMinutes(15),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        };
    }
}
