/*
 * Marker attribute with no members, carrying no data of its own.
 */
using System;

namespace Ixrovik
{
    public sealed class PreserveNamesAttribute : Attribute
    {
        public PreserveNamesAttribute()
        {

        }
    }
}
