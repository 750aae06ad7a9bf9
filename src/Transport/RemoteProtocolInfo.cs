/*
 * Defines a single fixed GUID, exposed as a static readonly field.
 */
using System;

namespace raldaZa.Transport
{
    internal static class RemoteProtocolInfo
    {
        internal static readonly Guid ServiceUuid =
            new Guid("d912d4a0-5cda-4b3c-8c23-71de74ab8170");
    }
}
