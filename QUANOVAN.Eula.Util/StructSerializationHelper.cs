using System;
using System.Runtime.InteropServices;

namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// Makes a struct of type T from its packed bytes, through an unmanaged buffer that the caller
  /// owns and that holds at least Size bytes.
  /// </summary>
  public class StructSerializationHelper<T> where T : struct {
    readonly int mSize = Marshal.SizeOf(typeof(T));

    public int Size { get { return mSize; } }

    /// <summary>
    /// Returns false, with default(T), when fewer than Size bytes are given; bytes past Size are
    /// not read.
    /// </summary>
    public bool Deserialize(byte[] pData, int pSize, out T pValue, IntPtr pBuffer) {
      if (pData == null || pSize < mSize || pData.Length < mSize || pBuffer == IntPtr.Zero) {
        pValue = default(T);
        return false;
      }
      Marshal.Copy(pData, 0, pBuffer, mSize);
      pValue = (T)Marshal.PtrToStructure(pBuffer, typeof(T));
      return true;
    }
  }
}
