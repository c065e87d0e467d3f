#nullable disable annotations

using System;

namespace Zenmetix.Vision.Model
{

  /// <summary>
  ///   <para>ASP.NET MVC attribute.</para>
  ///   <para>
  ///     Indicates that a parameter is an MVC View.
  ///     Use this attribute for custom wrappers similar to
  ///     <c>System.Web.Mvc.Controller.View(String, String)</c>.
  ///   </para>
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewAttribute : Attribute
  {
  }

  /// <summary>
  ///   ASP.NET MVC attribute.
  ///   Indicates that a parameter is an MVC view component.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcViewComponentAttribute : Attribute
  {
  }

  /// <summary>
  ///   ASP.NET MVC attribute.
  ///   Indicates that a parameter is an MVC view component view.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewComponentViewAttribute : Attribute
  {
  }

  /// <summary>
  ///   ASP.NET MVC attribute.
  ///   Indicates that a parameter is an MVC action.
  ///   Use this attribute for custom wrappers similar to
  ///   <c>System.Web.Mvc.Controller.RedirectToAction(String, String, Object)</c>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
  public sealed class AspMvcActionSelectorAttribute : Attribute
  {
  }

  /// <summary>
  /// Optional Name: the parameterless constructor leaves it null.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
  public sealed class HtmlElementAttributesAttribute : Attribute
  {
    [CanBeNull]
    public string Name { get; private set; }


    public HtmlElementAttributesAttribute()
    {
    }


    public HtmlElementAttributesAttribute([NotNull] string name) =>
      Name = name;
  }


  /// <summary>
  /// Name is required here; the only constructor sets it, and the private setter keeps it fixed
  /// afterwards.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
  public sealed class HtmlAttributeValueAttribute : Attribute
  {
    [NotNull]
    public string Name { get; private set; }


    public HtmlAttributeValueAttribute([NotNull] string name) =>
      Name = name;
  }

  /// <summary>
  ///   Razor attribute.
  ///   Indicates that a parameter or a method is a Razor section.
  ///   Use this attribute for custom wrappers similar to
  ///   <c>System.Web.WebPages.WebPageBase.RenderSection(String)</c>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class RazorSectionAttribute : Attribute
  {
  }

  /// <summary>
  /// Indicates how a method, constructor or property accesses the collection of its owner.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property)]
  public sealed class CollectionAccessAttribute : Attribute
  {
    /// <summary>
    /// The access kind is fixed at construction; the setter is private.
    /// </summary>
    public CollectionAccessAttribute(CollectionAccessType collectionAccessType) =>
      CollectionAccessType = collectionAccessType;


    public CollectionAccessType CollectionAccessType { get; private set; }
  }

  /// <summary>
  /// Assertion-method is a method that doesn't return the value and instead of that always throws exception if the assertion is failed.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class AssertionMethodAttribute : Attribute
  {
  }

  /// <summary>
  /// Attaches a condition kind to a parameter; the primary constructor fixes it.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AssertionConditionAttribute(AssertionConditionType conditionType) : Attribute
  {

    public AssertionConditionType ConditionType { get; } = conditionType;
  }

  /// <summary>
  /// The obsolete message names the annotation to use instead.
  /// </summary>
  [Obsolete("Use [ContractAnnotation('=> halt')] instead")]
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class TerminatesProgramAttribute : Attribute
  {
  }

  /// <summary>
  /// Marker attribute with no state; only where it is applied matters.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class LinqTunnelAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class NoEnumerationAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class RegexPatternAttribute : Attribute
  {
  }

  /// <summary>
  /// Applies to classes, structs, enums and interfaces, but not to members.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
  public sealed class NoReorderAttribute : Attribute
  {
  }

  /// <summary>
  /// Indicates that the marked type is an items control in XAML.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class XamlItemsControlAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Property)]
  public sealed class XamlItemBindingOfItemsControlAttribute : Attribute
  {
  }

  /// <summary>
  /// AllowMultiple lets one class list several tag-name and control-type pairs.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class AspChildControlTypeAttribute : Attribute
  {
    public AspChildControlTypeAttribute([NotNull] string tagName, [NotNull] Type controlType)
    {
      TagName = tagName;
      ControlType = controlType;
    }


    [NotNull]
    public string TagName { get; private set; }


    [NotNull]
    public Type ControlType { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
  public sealed class AspDataFieldAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
  public sealed class AspDataFieldsAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Property)]
  public sealed class AspMethodPropertyAttribute : Attribute
  {
  }

  /// <summary>
  /// AllowMultiple lets a class declare several required attributes, one per usage.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class AspRequiredAttributeAttribute : Attribute
  {
    public AspRequiredAttributeAttribute([NotNull] string attribute) =>
      Attribute = attribute;


    [NotNull]
    public string Attribute { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Property)]
  public sealed class AspTypePropertyAttribute : Attribute
  {
    public AspTypePropertyAttribute(bool createConstructorReferences) =>
      CreateConstructorReferences = createConstructorReferences;


    public bool CreateConstructorReferences { get; private set; }
  }

  /// <summary>
  /// Assembly-level and repeatable, so each imported namespace takes its own attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class RazorImportNamespaceAttribute([NotNull] string name) : Attribute
  {

    [NotNull]
    public string Name { get; private set; } = name;
  }

  /// <summary>
  /// Assembly-level and repeatable; each usage pairs one type with one field name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class RazorInjectionAttribute([NotNull] string type, [NotNull] string fieldName) : Attribute
  {

    [NotNull]
    public string Type { get; private set; } = type;

    [NotNull]
    public string FieldName { get; private set; } = fieldName;
  }

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class RazorDirectiveAttribute([NotNull] string directive) : Attribute
  {

    [NotNull]
    public string Directive { get; private set; } = directive;
  }

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class RazorPageBaseTypeAttribute : Attribute
  {
    public RazorPageBaseTypeAttribute([NotNull] string baseType) =>
      BaseType = baseType;


    /// <summary>
    /// PageName is optional; the one-argument constructor leaves it null.
    /// </summary>
    public RazorPageBaseTypeAttribute([NotNull] string baseType, string pageName)
    {
      BaseType = baseType;
      PageName = pageName;
    }


    [NotNull]
    public string BaseType { get; private set; }

    [CanBeNull]
    public string PageName { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class RazorHelperCommonAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Property)]
  public sealed class RazorLayoutAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class RazorWriteLiteralMethodAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class RazorWriteMethodAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class RazorWriteMethodParameterAttribute : Attribute
  {
  }
}
