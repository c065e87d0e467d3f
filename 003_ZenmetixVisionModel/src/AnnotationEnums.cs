using System;
// ReSharper disable All

namespace Zenmetix.Vision.Model
{
  /// <summary>
  /// Specify assertion condition type.
  /// </summary>
  public enum AssertionConditionType
  {
    /// <summary>
    /// Indicates that marked parameter should be evaluated to <c>true</c>.
    /// </summary>
    IS_TRUE = 0,

    /// <summary>
    /// Indicates that marked parameter should be evaluated to <c>false</c>.
    /// </summary>
    IS_FALSE = 1,

    /// <summary>
    /// Indicates that marked parameter should be evaluated to <c>null</c> value.
    /// </summary>
    IS_NULL = 2,

    /// <summary>
    /// Indicates that marked parameter should be evaluated to non-<c>null</c> value.
    /// </summary>
    IS_NOT_NULL = 3,
  }

  /// <summary>
  /// Specifies how a collection is accessed.
  /// </summary>
  [Flags]
  public enum CollectionAccessType
  {
    /// <summary>
    /// Flag values; UpdatedContent is 6, so it includes ModifyExistingContent.
    /// </summary>
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    UpdatedContent = ModifyExistingContent | 4,
  }

  /// <summary>
  /// Specifies the kinds of implicit usage.
  /// </summary>
  [Flags]
  public enum ImplicitUseKindFlags
  {
    /// <summary>
    /// Default is 7: Access, Assign and InstantiatedWithFixedConstructorSignature together.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8,
  }

  /// <summary>
  /// Specifies the targets of implicit usage.
  /// </summary>
  [Flags]
  public enum ImplicitUseTargetFlags
  {
    /// <summary>
    /// Default equals Itself (1); WithMembers is 3.
    /// </summary>
    Default = Itself,
    Itself = 1,
    Members = 2,
    WithMembers = Itself | Members,
  }
}
