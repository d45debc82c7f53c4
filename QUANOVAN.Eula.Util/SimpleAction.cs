namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// 用于表示一个无参数的 action 的委托。
  /// </summary>
  public delegate void SimpleAction();
}
