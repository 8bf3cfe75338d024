// ReSharper disable CheckNamespace
// ReSharper disable InheritdocConsiderUsage

using System;

#pragma warning disable 1591

namespace DesktopClient.Annotations
{
  /// <summary>
  /// Records whether the strings of the marked code need localization. AllowMultiple false permits
  /// one instance per target, and Inherited true lets derived classes and overriding members carry
  /// it too.
  /// </summary>
  [AttributeUsage( AttributeTargets.All, AllowMultiple = false, Inherited = true )]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    /// <summary>
    /// The parameterless form chains to the bool constructor with true, so a bare
    /// [LocalizationRequired] means Required is true.
    /// </summary>
    public LocalizationRequiredAttribute()
      : this( true )
    {
    }

    public LocalizationRequiredAttribute( bool required )
    {
      Required = required;
    }

    /// <summary>
    /// Only the constructors set this value, because the setter is private.
    /// </summary>
    [UsedImplicitly] public bool Required { get; private set; }

    /// <summary>
    /// Two instances are equal only when both are this attribute type and hold the same Required
    /// value. Null or any other type makes the as-cast yield null, so the result is false.
    /// </summary>
    public override bool Equals( object obj )
    {
      var attribute = obj as LocalizationRequiredAttribute;
      return attribute != null && attribute.Required == Required;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }

  /// <summary>
  /// Names the parameter of a method or constructor that receives a composite format string, so
  /// tools can check its placeholders against the remaining arguments.
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    /// <summary>
    /// The name is stored as given and is expected to match a parameter of the marked member.
    /// </summary>
    public StringFormatMethodAttribute([NotNull] string formatParameterName)
    {
      FormatParameterName = formatParameterName;
    }

    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    [UsedImplicitly] public string FormatParameterName { get; private set; }
  }

  /// <summary>
  /// Marks a string parameter that should contain the name of one of the calling method's
  /// parameters.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  public sealed class InvokerParameterNameAttribute : Attribute
  {
    public InvokerParameterNameAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a method that raises property-change notifications. The string overload names the
  /// parameter that carries the changed property's name, and the parameterless one leaves
  /// ParameterName null.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
    public NotifyPropertyChangedInvocatorAttribute()
    {
    }

    // ReSharper disable StringLiteralTypo
    public NotifyPropertyChangedInvocatorAttribute([NotNull] string parameterName)
    {
      ParameterName = parameterName;
    }

    [UsedImplicitly] public string ParameterName { get; private set; }

    // ReSharper restore StringLiteralTypo
  }

  /// <summary>
  /// Declares that the marked method result, property, field, parameter or delegate may be null, so
  /// callers must check before using it.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter |
    AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
  public sealed class CanBeNullAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public CanBeNullAttribute()
    {
    }
  }

  /// <summary>
  /// Declares that the marked element is expected never to be null.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter |
    AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
  public sealed class NotNullAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public NotNullAttribute()
    {
    }
  }

  /// <summary>
  /// Flags classes, structs and interfaces whose values should not be compared with == or !=.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false,
    Inherited = true)]
  public sealed class CannotApplyEqualityOperatorAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public CannotApplyEqualityOperatorAttribute()
    {
    }
  }

  /// <summary>
  /// Is applied to attribute classes to restrict which classes they may decorate. AllowMultiple
  /// true lets several base types be required through several applications. It carries itself with
  /// typeof(Attribute), so it can only decorate attribute classes.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  [BaseTypeRequired(typeof (Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    public BaseTypeRequiredAttribute([NotNull] Type baseType)
    {
      // Each application stores one type in a one-element array, so
      // [BaseTypeRequired(typeof(Attribute))] gives BaseTypes = { Attribute }.
      BaseTypes = new[] {baseType};
    }

    [NotNull]
    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    public Type[] BaseTypes { get; private set; }
  }

  /// <summary>
  /// Marks a symbol as used even when no direct reference to it exists. All four constructors end
  /// in the two-flag constructor, and Default fills any flag that is not passed.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  public sealed class UsedImplicitlyAttribute : Attribute
  {
    [UsedImplicitly]
    public UsedImplicitlyAttribute()
      : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default)
    {
    }

    [UsedImplicitly]
    public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
    {
      UseKindFlags = useKindFlags;
      TargetFlags = targetFlags;
    }

    /// <summary>
    /// With only a use-kind given, TargetFlags becomes ImplicitUseTargetFlags.Default.
    /// </summary>
    [UsedImplicitly]
    public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags)
      : this(useKindFlags, ImplicitUseTargetFlags.Default)
    {
    }

    /// <summary>
    /// With only target flags given, UseKindFlags becomes ImplicitUseKindFlags.Default.
    /// </summary>
    [UsedImplicitly]
    public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags)
      : this(ImplicitUseKindFlags.Default, targetFlags)
    {
    }

    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    [UsedImplicitly]
    public ImplicitUseKindFlags UseKindFlags { get; private set; }

    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    [UsedImplicitly]
    public ImplicitUseTargetFlags TargetFlags { get; private set; }
  }

  /// <summary>
  /// Goes on an attribute class: any symbol that carries that attribute then counts as implicitly
  /// used. Its flag constructors chain the same way as UsedImplicitlyAttribute's.
  /// PublicAPIAttribute below uses it with both flags at Default.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
  public sealed class MeansImplicitUseAttribute : Attribute
  {
    [UsedImplicitly]
    public MeansImplicitUseAttribute()
      : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default)
    {
    }

    [UsedImplicitly]
    public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
    {
      UseKindFlags = useKindFlags;
      TargetFlags = targetFlags;
    }

    [UsedImplicitly]
    public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags)
      : this(useKindFlags, ImplicitUseTargetFlags.Default)
    {
    }

    [UsedImplicitly]
    public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags)
      : this(ImplicitUseKindFlags.Default, targetFlags)
    {
    }

    [UsedImplicitly] public ImplicitUseKindFlags UseKindFlags { get; private set; }

    [UsedImplicitly] public ImplicitUseTargetFlags TargetFlags { get; private set; }
  }

  /// <summary>
  /// Marks a member as public API. It has no AttributeUsage, so the framework defaults apply: all
  /// targets, one instance per target, inherited.
  /// </summary>
  [MeansImplicitUse]
  public sealed class PublicAPIAttribute : Attribute
  {
    public PublicAPIAttribute()
    {
    }

    /// <summary>
    /// The comment argument is only text at the use site; it is not stored in any property.
    /// </summary>
    public PublicAPIAttribute([NotNull] string comment)
    {
    }
  }

  /// <summary>
  /// Marks a parameter that is consumed completely while the call runs.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
  public sealed class InstantHandleAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public InstantHandleAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a method that has no side effects and whose return value should therefore be used.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  public sealed class PureAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public PureAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a string parameter that holds a file or folder path. The class is not sealed, so the MVC
  /// area, partial-view and view attributes derive from it and inherit BasePath.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public class PathReferenceAttribute : Attribute
  {
    public PathReferenceAttribute()
    {
    }

    /// <summary>
    /// The basePath parameter carries this same attribute, so the attribute also describes its own
    /// argument as a path.
    /// </summary>
    [UsedImplicitly]
    public PathReferenceAttribute([PathReference] string basePath)
    {
      BasePath = basePath;
    }

    // ReSharper disable once UnusedAutoPropertyAccessor.Global
    [UsedImplicitly]
    public string BasePath { get; private set; }
  }

  /// <summary>
  /// Marks a method or parameter whose string names an MVC action. The optional anonymousProperty
  /// names the anonymous-object property that carries that value.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcActionAttribute : Attribute
  {
    // ReSharper disable once UnusedParameter.Local
    // ReSharper disable once MemberCanBePrivate.Global
    [UsedImplicitly]
    public string AnonymousProperty { get; private set; }

    public AspMvcActionAttribute()
    {
    }

    public AspMvcActionAttribute(string anonymousProperty)
    {
      AnonymousProperty = anonymousProperty;
    }
  }

  /// <summary>
  /// Derives from PathReferenceAttribute. Both constructors here call the base parameterless
  /// constructor, so BasePath stays null.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcAreaAttribute : PathReferenceAttribute
  {
    [UsedImplicitly] public string AnonymousProperty { get; private set; }

    [UsedImplicitly]
    public AspMvcAreaAttribute()
    {
    }

    public AspMvcAreaAttribute(string anonymousProperty)
    {
      AnonymousProperty = anonymousProperty;
    }
  }

  /// <summary>
  /// Names an MVC controller in the same way that AspMvcActionAttribute names an action.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcControllerAttribute : Attribute
  {
    [UsedImplicitly] public string AnonymousProperty { get; private set; }

    public AspMvcControllerAttribute()
    {
    }

    public AspMvcControllerAttribute(string anonymousProperty)
    {
      AnonymousProperty = anonymousProperty;
    }
  }

  /// <summary>
  /// Marks a parameter that names an MVC master page.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public AspMvcMasterAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a parameter that holds an MVC model type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcModelTypeAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public AspMvcModelTypeAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a partial-view name and inherits the path handling of PathReferenceAttribute, with
  /// BasePath left null.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcPartialViewAttribute : PathReferenceAttribute
  {
    // ReSharper disable once EmptyConstructor
    public AspMvcPartialViewAttribute()
    {
    }
  }

  /// <summary>
  /// Placed on a class or method to stop view-name checks from reporting errors there.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSupressViewErrorAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public AspMvcSupressViewErrorAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a parameter that names an MVC display template.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcDisplayTemplateAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public AspMvcDisplayTemplateAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a parameter that names an MVC editor template.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcEditorTemplateAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public AspMvcEditorTemplateAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a view name and inherits PathReferenceAttribute, so it is treated as a path with no base
  /// path.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewAttribute : PathReferenceAttribute
  {
    // ReSharper disable once EmptyConstructor
    public AspMvcViewAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a property or parameter used as an MVC action selector.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
  public sealed class AspMvcActionSelectorAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public AspMvcActionSelectorAttribute()
    {
    }
  }

  /// <summary>
  /// Marks a method or parameter whose string names a Razor section; Inherited true carries it to
  /// overrides.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = true)]
  public sealed class RazorSectionAttribute : Attribute
  {
    // ReSharper disable once EmptyConstructor
    public RazorSectionAttribute()
    {
    }
  }
}

#pragma warning restore 1591
