/*
 * Three states for a credential refresh; Fresh is zero, so an unset value reads as Fresh.
 */
namespace Ixrovik.Server.Security;

public enum CredentialRefreshStatus
{
    Fresh = 0,
    Broken = 1,
    NotActive = 2,
}
