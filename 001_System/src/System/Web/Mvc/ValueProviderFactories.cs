/*
 * A process-wide, mutable list of factories, typed as object and starting empty.
 */
using System.Collections.Generic;

namespace System.Web.Mvc;

public static class ValueProviderFactories
{
    public static List<object> Factories { get; } = new List<object>();
}
