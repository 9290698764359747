/*
 * Declares an empty marker attribute carried by the hub message classes.
 */
using System;

namespace Ixrovik
{
    public sealed class PreserveNamesAttribute : Attribute
    {
    }
}
