using System;

namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// A failed connection. AutoConnectionPossible tells the caller whether trying again can help.
  /// </summary>
  public class ConnectException : Exception {
    public ConnectException(string pMessage, bool pAutoConnectionPossible)
      : this(GeneralExceptionCode.Undefined, pMessage, null, pAutoConnectionPossible) {
    }

    public ConnectException(GeneralExceptionCode pCode, string pMessage, Exception pInnerException, bool pAutoConnectionPossible)
      : base(pMessage, pInnerException) {
      Code = pCode;
      AutoConnectionPossible = pAutoConnectionPossible;
    }

    public GeneralExceptionCode Code { get; private set; }
    public bool AutoConnectionPossible { get; private set; }
  }
}
