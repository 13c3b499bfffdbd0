using System.Collections.Generic;

namespace DorvaVia.Core.Api
{
    /// <summary>The request body for synchronizing presence.</summary>
    public sealed record PresenceSyncRequest(
        List<string> Online,
        List<string> Busy,
        List<long> ActiveSessionIds = null);
}
