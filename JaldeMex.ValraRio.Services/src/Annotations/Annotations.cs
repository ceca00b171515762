using System;
#pragma warning disable 1591

namespace JaldeMex.ValraRio.Services.Annotations
{
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Property |
    AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
  public sealed class CanBeNullAttribute : Attribute { }

  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Property |
    AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
  public sealed class NotNullAttribute : Attribute { }

  /// <summary>
  /// AllowMultiple is false, so at most one of these may be placed on a single constructor or
  /// method.
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method,
                  AllowMultiple = false, Inherited = true)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    public StringFormatMethodAttribute(string formatParameterName)
    {
      FormatParameterName = formatParameterName;
    }

    public string FormatParameterName { get; private set; }
  }

  // we don't care if causes warning on this custom attribute
#pragma warning disable 3003
  [AttributeUsage(AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
#pragma warning restore 3003
  public sealed class InvokerParameterNameAttribute : Attribute { }

  // we don't care if causes warning on this custom attribute
#pragma warning disable 3003
  [AttributeUsage(AttributeTargets.Method,
                  AllowMultiple = false, Inherited = true)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
#pragma warning restore 3003
  {
    /// <summary>
    /// With this overload ParameterName stays null.
    /// </summary>
    public NotifyPropertyChangedInvocatorAttribute() { }

    public NotifyPropertyChangedInvocatorAttribute(string parameterName)
    {
      ParameterName = parameterName;
    }

    public string ParameterName { get; private set; }
  }

  /// <summary>
  /// AllowMultiple is true, so one method can carry several contract strings.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public sealed class ContractAnnotationAttribute : Attribute
  {
    /// <summary>
    /// Delegates to the two-argument constructor with forceFullStates set to false.
    /// </summary>
    public ContractAnnotationAttribute([NotNull] string contract)
        : this(contract, false) {}

    public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
    {
      Contract = contract;
      ForceFullStates = forceFullStates;
    }

    public string Contract { get; private set; }
    public bool ForceFullStates { get; private set; }
  }

  [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    /// <summary>
    /// Delegates with true, so a bare use of the attribute means Required is true.
    /// </summary>
    public LocalizationRequiredAttribute() : this(true) { }

    public LocalizationRequiredAttribute(bool required)
    {
      Required = required;
    }

    public bool Required { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
                  AllowMultiple = false, Inherited = true)]
  public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

  /// <summary>
  /// The type applies itself to itself with typeof(Attribute), so the rule it records also covers
  /// its own declaration.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  [BaseTypeRequiredAttribute(typeof(Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    public BaseTypeRequiredAttribute([NotNull] Type baseType)
    {
      BaseType = baseType;
    }

    [NotNull]
    public Type BaseType { get; private set; }
  }
}
