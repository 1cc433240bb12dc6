/*
 * Declares a Uri-keyed download cache that can drop an entry or return a string using given
 * headers.
 */
using System;
using System.Net;

namespace Brarovo.Common.Deployment.Update
{
    public interface IDownloadCache
    {
        void Invalidate(Uri uri);

        string Get(Uri uri, WebHeaderCollection headers);
    }
}
