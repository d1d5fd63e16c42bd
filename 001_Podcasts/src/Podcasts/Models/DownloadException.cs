/*
 * Exception that records why a download failed and which URL it used, alongside the message passed
 * to the base Exception.
 */
using Podcasts.Services;
using System;

namespace Podcasts.Models
{
    public class DownloadException : Exception
    {
        public DownloadException(DownloadErrorReason reason, string message, string url) : base(message)
        {
            Reason = reason;
            Url = url;
        }

        public DownloadErrorReason Reason { get; set; }

        public string Url { get; set; }
    }
}
