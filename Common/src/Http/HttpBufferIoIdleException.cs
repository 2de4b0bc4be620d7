/*
 * IOException subtype for buffered HTTP I/O that stayed idle too long; the retry predicate in
 * CiHttpResilience treats it as transient and retries it.
 */
using System;
using System.IO;

namespace Common.Http;

public class HttpBufferIoIdleException : IOException
{
    public HttpBufferIoIdleException()
        : base("The HTTP buffer I/O operation was idle for too long.")
    {
    }

    public HttpBufferIoIdleException(string message)
        : base(message)
    {
    }

    public HttpBufferIoIdleException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
