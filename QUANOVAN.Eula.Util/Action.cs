/*
 * Declares a two-argument void delegate that is generic over both argument types.
 */
namespace QUANOVAN.Eula.Util {
  public delegate void Action<T1, T2>(T1 arg1, T2 arg2);
}// namespace
