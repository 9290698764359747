/*
 * Lists the results an administrator setup attempt can report, numbered from one rather than zero.
 */
using System.Security.Cryptography;

namespace Ixrovik.Server.Security;

internal enum AdministratorSetupOutcome {
    Created = 1,
    NoActiveCode = 2,
    CodeVoid = 3,
    InvalidCode = 4,
    AdministratorExists = 5,
    UserNameTaken = 6,
}
