using System;
using System.Text;

namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// Builds the text that is logged for an exception: its type and message, then those of each
  /// inner exception.
  /// </summary>
  public static class ExceptionFns {
    public static string ParseException(Exception pException) {
      return ParseException(pException, false);
    }

    /// <summary>
    /// With pWithStackTrace the stack trace of the outer exception follows the messages.
    /// </summary>
    public static string ParseException(Exception pException, bool pWithStackTrace) {
      if (pException == null)
        return "";
      StringBuilder sb = new StringBuilder();
      for (Exception ex = pException; ex != null; ex = ex.InnerException) {
        if (sb.Length > 0)
          sb.Append(" ---> ");
        sb.AppendFormat("{0}: {1}", ex.GetType().Name, ex.Message);
      }
      if (pWithStackTrace && pException.StackTrace != null) {
        sb.AppendLine();
        sb.Append(pException.StackTrace);
      }
      return sb.ToString();
    }
  }
}
