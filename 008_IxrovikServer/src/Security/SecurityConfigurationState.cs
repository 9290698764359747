/*
 * Three internal enums for runtime security settings. The first two start at 1, so their default
 * value of 0 matches no member, while the mode runs from Off at 0 to Enforce at 2.
 */
namespace Ixrovik.Server.Security;

internal enum RuntimeAccountUpdateStatus
{
    Updated = 1,
    NotFound = 2,
    PreviewGuest = 3,
    UnknownRole = 4,
}

internal enum RuntimeRoleChange
{
    Done = 1,
    Exists = 2,
    NotFound = 3,
    BuiltIn = 4,
    HasMembers = 5,
}

internal enum RuntimeSecurityMode
{
    Off = 0,
    Warn = 1,
    Enforce = 2,
}
