/*
 * Declares the permission and role lookups. Every operation returns a ResultStatus and passes its
 * result back through a ref argument: a BindingList of Permission or Role objects, or a
 * permissionModes string.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;

namespace Lanrator.Security.RBAC.Interfaces
{
    /// <summary>
    /// WCF contract of the authorization service (net.tcp port 2891).
    /// </summary>
    [ServiceContract]
    public interface IAuthorizationService
    {
        /// <summary>
        /// This is the only lookup keyed by user name instead of a session identifier.
        /// </summary>
        [OperationContract]
        ResultStatus GetPermissionsByUserNameType(string userName, PermissionTypeEnum permissionType, ref BindingList<Permission> Permissions);

        [OperationContract]
        ResultStatus GetPermissionsByType(string sessionGuid, PermissionTypeEnum permissionType, ref BindingList<Permission> Permissions);

        [OperationContract]
        ResultStatus GetAllPermissions(string sessionGuid, ref BindingList<Permission> Permissions);

        [OperationContract]
        ResultStatus GetUserRoles(string sessionGuid, ref BindingList<Role> Roles);

        /// <summary>
        /// Here permissionType is an int rather than PermissionTypeEnum. The two _OrgType
        /// operations differ only in naming the object by entityId or by instanceId.
        /// </summary>
        [OperationContract]
        ResultStatus GetPermissions_OrgTypeEntity(string sessionGuid, string userName, string organization, int permissionType, int entityId, ref string permissionModes);

        [OperationContract]
        ResultStatus GetPermissions_OrgTypeInstanceId(string sessionGuid, string userName, string organization, int permissionType, string instanceId, ref string permissionModes);

        [OperationContract]
        ResultStatus GetImpersonatorPermissions_OrgTypeEntityId(string loggedInSessionGuid, string loggedInUserName, string userName, string organization, int permissionType, int entityId, ref string permissionModes);
    }
}
