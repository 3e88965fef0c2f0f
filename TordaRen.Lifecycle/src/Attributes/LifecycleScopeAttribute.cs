namespace TordaRen.Lifecycle.Attributes;

/// <summary>
/// Marks a view model whose work follows its own lifecycle: it acts on messages only while it is
/// the active screen.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class LifecycleScopeAttribute : Attribute;
