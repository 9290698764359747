/*
 * Checks when the attribute is constructed that the given type implements the binder interface,
 * then builds a new binder from that type on every GetBinder call.
 */
namespace System.Web.Mvc;

/// <summary>
/// Binds with an instance of <see cref="BinderType"/>, created per use through its
/// parameterless constructor.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
public sealed class ModelBinderAttribute : CustomModelBinderAttribute
{
    public ModelBinderAttribute(Type binderType)
    {
        if (binderType == null)
        {
            throw new ArgumentNullException(nameof(binderType));
        }

        if (!typeof(IModelBinder).IsAssignableFrom(binderType))
        {
            throw new ArgumentException($"The type '{binderType.FullName}' does not implement IModelBinder.", nameof(binderType));
        }

        BinderType = binderType;
    }

    public Type BinderType { get; }

    public override IModelBinder GetBinder()
    {
        // Needs a public parameterless constructor, which the check in the constructor does not
        // cover; a type without one fails here, at bind time.
        return (IModelBinder)Activator.CreateInstance(BinderType);
    }
}
