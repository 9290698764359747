/*
 * Returned by GetComponentsProviderSettings; the class declares no members.
 */
namespace Ixrovik.ComponentProviders
{
    public class ComponentsProviderSettings
    {
    }
}
