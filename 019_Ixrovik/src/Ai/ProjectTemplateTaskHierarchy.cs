/*
 * Maps an optional parent task id to a group key; null and Guid.Empty both yield Guid.Empty.
 */
using System;

namespace Ixrovik.Ai
{
    internal static class ProjectTemplateTaskHierarchy
    {
        internal static Guid GetParentGroupKey(Guid? parentTaskId)
        {
            return parentTaskId.HasValue && parentTaskId.Value != Guid.Empty
                ? parentTaskId.Value
                : Guid.Empty;
        }
    }
}
