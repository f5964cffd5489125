/*
 * Thrown by Server.DownloadDatabase when the server answers with HTTP 401 Unauthorized.
 */
using System;

namespace Prirenix.Core
{
    public class Unauthorized : Exception
    {
        public Unauthorized() {}
    }
}
