namespace System.Web.Mvc;

/// <summary>
/// Marks a parameter or a parameter type as bound by the binder the attribute supplies, instead
/// of the dispatcher's default binding.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
public abstract class CustomModelBinderAttribute : Attribute
{
    public abstract IModelBinder GetBinder();
}
