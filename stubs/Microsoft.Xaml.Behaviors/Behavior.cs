// Stand-in for Microsoft.Xaml.Behaviors.Behavior / Behavior<T> (the package is not served here): a behavior
// is attached to one element, and OnAttached / OnDetaching let it hook and unhook that element's events.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior : DependencyObject
{
    public DependencyObject? AssociatedObjectBase { get; private set; }

    public void Attach(DependencyObject associatedObject)
    {
        if (ReferenceEquals(AssociatedObjectBase, associatedObject)) return;
        if (AssociatedObjectBase != null)
            throw new InvalidOperationException("O behavior já está associado a outro elemento.");
        AssociatedObjectBase = associatedObject;
        OnAttached();
    }

    public void Detach()
    {
        if (AssociatedObjectBase == null) return;
        OnDetaching();
        AssociatedObjectBase = null;
    }

    protected virtual void OnAttached() { }

    protected virtual void OnDetaching() { }
}

public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected T AssociatedObject => (T)AssociatedObjectBase!;
}
