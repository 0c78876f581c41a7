-- PostgreSQL schema of the tables and procedures the security server reads and writes.

CREATE TABLE InsiteSiteInfo (
    TName  varchar(100) PRIMARY KEY,
    TValue varchar(1000)
);

CREATE TABLE InSiteLabel (
    LabelId   integer PRIMARY KEY,
    LabelText varchar(1000) NOT NULL
);

INSERT INTO InSiteLabel (LabelId, LabelText) VALUES
    (3080193, 'Login failed: unknown user name or bad password.'),
    (3080207, 'Login failed: the concurrent user limit [x] has been reached.'),
    (13500932, 'Login failed: the user is disabled.');

CREATE TABLE ActiveUserSession (
    ActiveUserSessionId varchar(36) PRIMARY KEY,
    Username            varchar(255) NOT NULL,
    UserDomain          varchar(255) NOT NULL,
    ApplicationName     varchar(255) NOT NULL,
    LastActivityDate    timestamp,
    LastActivityDateGMT timestamp
);

CREATE TABLE SecurityServers (
    ServerId          varchar(36) PRIMARY KEY,
    HostName          varchar(255) NOT NULL,
    LastActivityDate  timestamp,
    LastUpdateCacheId integer NOT NULL DEFAULT -1
);

CREATE TABLE SecurityCacheRefreshRequest (
    SecurityCacheRefreshRequestId serial PRIMARY KEY,
    EntityName                    varchar(255) NOT NULL,
    EntityType                    integer NOT NULL,
    CreatedDate                   timestamp NOT NULL DEFAULT localtimestamp,
    CreatedDateGMT                timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'UTC')
);

CREATE TABLE Employee (
    EmployeeId   serial PRIMARY KEY,
    EmployeeName varchar(255) NOT NULL UNIQUE,
    DomainName   varchar(255)
);

CREATE TABLE RoleDef (
    RoleId      serial PRIMARY KEY,
    RoleName    varchar(255) NOT NULL UNIQUE,
    Description varchar(1000)
);

CREATE TABLE EmployeeRole (
    EmployeeId integer NOT NULL REFERENCES Employee,
    RoleId     integer NOT NULL REFERENCES RoleDef,
    PRIMARY KEY (EmployeeId, RoleId)
);

-- The permissions a role grants; a user holds those of all their roles.
CREATE TABLE RolePermission (
    RoleId           integer NOT NULL REFERENCES RoleDef,
    PermissionType   integer NOT NULL,
    PermissionMode   integer NOT NULL,
    ObjectMetaId     integer NOT NULL DEFAULT 0,
    ObjectInstanceId varchar(255),
    OrganizationName varchar(255)
);

CREATE FUNCTION csiAuthRetrieveUserPermissions(p_UserName varchar)
RETURNS TABLE (RoleName varchar, PermissionType integer, PermissionMode integer, ObjectMetaId integer, ObjectInstanceId varchar, OrganizationName varchar)
LANGUAGE sql STABLE AS $$
    SELECT r.RoleName, p.PermissionType, p.PermissionMode, p.ObjectMetaId, p.ObjectInstanceId, p.OrganizationName
    FROM Employee e
    JOIN EmployeeRole er ON er.EmployeeId = e.EmployeeId
    JOIN RoleDef r ON r.RoleId = er.RoleId
    JOIN RolePermission p ON p.RoleId = r.RoleId
    WHERE upper(e.EmployeeName) = upper(p_UserName)
    ORDER BY r.RoleName, p.PermissionType, p.ObjectMetaId, p.PermissionMode
$$;

CREATE FUNCTION csiAuthRetrieveUserRoles(p_UserName varchar)
RETURNS TABLE (RoleName varchar, Description varchar)
LANGUAGE sql STABLE AS $$
    SELECT r.RoleName, r.Description
    FROM Employee e
    JOIN EmployeeRole er ON er.EmployeeId = e.EmployeeId
    JOIN RoleDef r ON r.RoleId = er.RoleId
    WHERE upper(e.EmployeeName) = upper(p_UserName)
    ORDER BY r.RoleName
$$;

-- The users whose roles hold a permission for the organisation; the second argument is not used.
CREATE FUNCTION csiAuthGetAllowedUsers(p_OrganizationName varchar, p_Unused varchar)
RETURNS TABLE (EmployeeName varchar)
LANGUAGE sql STABLE AS $$
    SELECT DISTINCT e.EmployeeName
    FROM Employee e
    JOIN EmployeeRole er ON er.EmployeeId = e.EmployeeId
    JOIN RolePermission p ON p.RoleId = er.RoleId
    WHERE upper(p.OrganizationName) = upper(p_OrganizationName)
$$;

CREATE TABLE SiteState (
    LicExpNotificationState integer
);

INSERT INTO SiteState (LicExpNotificationState) VALUES (0);

CREATE TABLE Site (
    SiteName         varchar(255) PRIMARY KEY,
    EMailTransportId varchar(255)
);

CREATE TABLE EmailQueue (
    EmailQueueId    varchar(36) PRIMARY KEY,
    SMTPTransportId varchar(255) NOT NULL,
    Sender          varchar(255) NOT NULL,
    Recipients      varchar(1000) NOT NULL,
    Subject         varchar(255),
    MessageBody     text,
    MessageFormat   integer NOT NULL DEFAULT 0
);
