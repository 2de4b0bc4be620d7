/*
 * Plain exception type that carries only a caller-supplied message.
 */
using System;

namespace Uploader.Exceptions
{
    public class UploadPausedException : Exception
    {
        public UploadPausedException(string message) : base(message)
        {
        }
    }
}
