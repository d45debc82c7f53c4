/*
 * Declares two plain interop structs: one of four Int32 fields, and one pairing an int with a
 * string marshalled as an ANSI pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace QUANOVAN.Eula.Util.Win32 {
  public struct InterDataTest {
    // align:4
    public Int32 size; // 4
    public Int32 d1; // 8
    public Int32 d2; // 12
    public Int32 d3; // 16
  }
  
  public struct InterDataStruct {
    public int DataSizeInBytes;
    [MarshalAsAttribute(UnmanagedType.LPStr)]
    public string Message;
  }
}
