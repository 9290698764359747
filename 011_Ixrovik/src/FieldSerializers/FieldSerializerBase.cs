/*
 * Base for field serializers; each subclass reports the field types it handles.
 */
using System.Collections.Generic;

namespace Ixrovik.FieldSerializers;

public abstract class FieldSerializerBase : IFieldSerializer
{
    public abstract IEnumerable<string> GetFieldTypes();
}
