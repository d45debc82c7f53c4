using System;

namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// 用于获取指定 Enum 值的委托。
  /// </summary>
  /// <param name="pValue"></param>
  public delegate string EnumTitleGetter(Enum pValue);
}
