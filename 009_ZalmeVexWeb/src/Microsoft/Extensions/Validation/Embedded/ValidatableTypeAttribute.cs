namespace Microsoft.Extensions.Validation.Embedded;

/// <summary>
/// Opt-in marker for the validation source generator, applied to a type or model.
/// </summary>
[global::System.AttributeUsage(global::System.AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : global::System.Attribute;
