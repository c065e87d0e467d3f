 // ReSharper disable all

#pragma warning disable 1591

using System;

namespace Zenmetix.Vision.Model
{
  /// <summary>
  /// Indicates that the value of the marked element could never be <c>null</c>.
  /// </summary>
  /// <example><code>
  /// [NotNull] public object Foo() {
  ///   return null; // Warning: Possible 'null' assignment
  /// }
  /// </code></example>
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
    AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event,
    AllowMultiple = true)]
  public sealed class NotNullAttribute : Attribute { }

  /// <summary>
  /// Indicates that the value of the marked element could be <c>null</c> sometimes.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
    AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event,
    AllowMultiple = true)]
  public sealed class CanBeNullAttribute : Attribute { }

  /// <summary>
  /// A parameter annotated with this attribute is required to be a compile-time constant.
  /// Passing non-constant argument (even if it has a constant value) to such a parameter will highlight a warning.
  /// Could be used to make sure the initialization value of a dependency property or an attached property is baked into code.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class InvokerParameterNameAttribute : Attribute { }

  /// <summary>
  /// Indicates that a method does not make any observable state changes.
  /// The same as <code>System.Diagnostics.Contracts.PureAttribute</code>.
  /// </summary>
  /// <example><code>
  /// [Pure] private int Multiply(int x, int y) { return x * y; }
  /// public void Foo() {
  ///   const int a = 2, b = 2;
  ///   Multiply(a, b); // ReSharper will highlight this call as a warning
  /// }
  /// </code></example>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class PureAttribute : Attribute { }

  /// <summary>
  /// AttributeTargets.All allows this marker on any program element.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    /// <summary>
    /// A bare [LocalizationRequired] chains to true, meaning localization is required; pass false
    /// to mark a text that needs none.
    /// </summary>
    public LocalizationRequiredAttribute() : this(true) { }
    public LocalizationRequiredAttribute(bool required) {
      Required = required;
    }

    /// <summary>
    /// The private setter fixes the value at construction, so readers see what the attribute was
    /// declared with.
    /// </summary>
    public bool Required { get; private set; }
  }

  /// <summary>
  /// A pure marker with no state; only its presence on a class, struct or interface carries
  /// meaning.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
  public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

  /// <summary>
  /// Applied to itself with typeof(Attribute), so any class marked with BaseTypeRequired must also
  /// derive from Attribute. AllowMultiple lets a class list several required base types.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  [BaseTypeRequired(typeof(Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    public BaseTypeRequiredAttribute([NotNull] Type baseType) {
      BaseType = baseType;
    }

    /// <summary>
    /// BaseType holds the type passed to the constructor, unchanged.
    /// </summary>
    [NotNull] public Type BaseType { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class InstantHandleAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class SourceTemplateAttribute : Attribute { }

  // ASP.NET MVC attributes

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcModelTypeAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcPartialViewAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSuppressViewErrorAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcDisplayTemplateAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcEditorTemplateAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcTemplateAttribute : Attribute { }
}
