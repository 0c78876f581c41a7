using System;

namespace Lanrator.Data
{
    /// <summary>
    /// Values of SecurityCacheRefreshRequest.EntityType.
    /// </summary>
    public enum LanratorSecurityCacheRefreshRequestEntityType
    {
        User = 1,
        Role = 2,
        Organization = 3
    }
}
