/*
 * Declares an empty public class with no members or state.
 */
using System.Text.Json;

namespace Ixrovik
{
    public class ItemSerializationContext
    {
    }
}
