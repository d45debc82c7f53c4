namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// 发送字符串的委托。
  /// </summary>
  public delegate void SendStringDelegate(string pMessage);
}
