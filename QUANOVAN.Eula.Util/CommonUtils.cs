using System;

namespace QUANOVAN.Eula.Util {
  public static class CommonUtils {
    /// <summary>
    /// Disposes the object when it is disposable; null is ignored.
    /// </summary>
    public static void Dispose(object pObject) {
      IDisposable vDisposable = pObject as IDisposable;
      if (vDisposable != null)
        vDisposable.Dispose();
    }
  }
}
