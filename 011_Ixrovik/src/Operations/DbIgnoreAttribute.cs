using System;

namespace Ixrovik.Operations;

// Marks a property to be excluded from the operation-ledger table columns.
[AttributeUsage(AttributeTargets.Property)]
public class DbIgnoreAttribute : Attribute
{
}
