using System;
using System.Globalization;

namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// Converts values read from a database or from settings text. DBNull, null and text that does
  /// not parse give the default value; numbers of any width are accepted.
  /// </summary>
  public static class DbValueConvert {
    static bool IsNull(object pValue) {
      return pValue == null || pValue is DBNull;
    }

    public static int ToInt(object pValue) {
      return ToInt(pValue, 0);
    }
    public static int ToInt(object pValue, int pDefaultValue) {
      long? v = ToNullableInt64(pValue);
      return v.HasValue ? (int)v.Value : pDefaultValue;
    }
    public static int? ToNullableInt(object pValue) {
      long? v = ToNullableInt64(pValue);
      return v.HasValue ? (int)v.Value : (int?)null;
    }
    public static long? ToNullableInt64(object pValue) {
      if (IsNull(pValue))
        return null;
      string vText = pValue as string;
      if (vText == null)
        return Convert.ToInt64(pValue, CultureInfo.InvariantCulture);
      long v;
      if (long.TryParse(vText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
        return v;
      return null;
    }

    public static double ToDouble(object pValue, double pDefaultValue) {
      if (IsNull(pValue))
        return pDefaultValue;
      string vText = pValue as string;
      if (vText == null)
        return Convert.ToDouble(pValue, CultureInfo.InvariantCulture);
      double v;
      if (double.TryParse(vText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
        return v;
      return pDefaultValue;
    }

    /// <summary>
    /// "true" and "false" in any case, or a number where anything but 0 is true.
    /// </summary>
    public static bool ToBool(object pValue, bool pDefaultValue) {
      if (IsNull(pValue))
        return pDefaultValue;
      if (pValue is bool)
        return (bool)pValue;
      string vText = pValue as string;
      bool b;
      if (vText != null && bool.TryParse(vText.Trim(), out b))
        return b;
      long? v = ToNullableInt64(pValue);
      return v.HasValue ? v.Value != 0 : pDefaultValue;
    }

    public static string ToString(object pValue) {
      return ToString(pValue, null);
    }
    public static string ToString(object pValue, string pDefaultValue) {
      if (IsNull(pValue))
        return pDefaultValue;
      return Convert.ToString(pValue, CultureInfo.InvariantCulture);
    }

    public static DateTime? ToNullableDateTime(object pValue) {
      if (IsNull(pValue))
        return null;
      if (pValue is DateTime)
        return (DateTime)pValue;
      DateTime dt;
      if (DateTime.TryParse(Convert.ToString(pValue, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
        return dt;
      return null;
    }

    /// <summary>
    /// A number gives the enum member of that value, text a member of that name; anything else
    /// gives default(T), the member 0.
    /// </summary>
    public static T ToEnum<T>(object pValue) where T : struct {
      if (IsNull(pValue))
        return default(T);
      string vText = pValue as string;
      T vResult;
      if (vText != null)
        return Enum.TryParse(vText.Trim(), true, out vResult) ? vResult : default(T);
      return (T)Enum.ToObject(typeof(T), Convert.ToInt64(pValue, CultureInfo.InvariantCulture));
    }
  }
}
