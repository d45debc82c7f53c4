using System;

namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// This wraps the non-generic WeakReference and casts its target, so the wrapped object can still
  /// be collected.
  /// </summary>
  public class WeakReference<T> where T : class {
    WeakReference mRefObject;

    /// <summary>
    /// Initializes a new instance of the <see cref="WeakReference&lt;T&gt;"/> class.
    /// </summary>
    public WeakReference(T pObject) {
      mRefObject = new WeakReference(pObject);
    }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    /// <value>The value.</value>
    public T Value {
      get {
        // This returns null once the target is collected. Read Value once and test it, because
        // IsAlive can change between two calls.
        return (T)mRefObject.Target;
      }
      set {
        mRefObject.Target = value;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is alive.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is alive; otherwise, <c>false</c>.
    /// </value>
    public bool IsAlive {
      get {
        return mRefObject.IsAlive;
      }
    }
  }
}
