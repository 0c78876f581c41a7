using System;
using System.Runtime.Serialization;

namespace Lanrator.Security.RBAC.Interfaces
{
    /// <summary>
    /// Values of the PermissionType column.
    /// </summary>
    public enum PermissionTypeEnum
    {
        User = 1
    }

    /// <summary>
    /// One row of csiAuthRetrieveUserPermissions.
    /// </summary>
    [DataContract]
    public class Permission
    {
        [DataMember]
        public string RoleName { get; set; }

        [DataMember]
        public int PermissionType { get; set; }

        [DataMember]
        public int PermissionMode { get; set; }

        [DataMember]
        public int ObjectMetaId { get; set; }

        [DataMember]
        public string ObjectInstanceId { get; set; }

        [DataMember]
        public string OrganizationName { get; set; }

        /// <summary>
        /// Position of the permission in the returned list, from 0.
        /// </summary>
        [DataMember]
        public int Counter { get; set; }
    }

    /// <summary>
    /// One row of csiAuthRetrieveUserRoles.
    /// </summary>
    [DataContract]
    public class Role
    {
        [DataMember]
        public string RoleName { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
