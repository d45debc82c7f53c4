using System;

namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// 表示一个以秒为单位的 Unix 时间，start：1970年1月1日0点。
  /// <para>http://www.unixtimestamp.com/</para>
  /// </summary>
  /// <remarks>
  /// 目前使用整数表示 Unix 时间，可以存放至 2106-2-7 06:28:15。
  /// </remarks>
  public struct UnixDateTime {
    /// <summary>
    /// Whole seconds since 1970-01-01, as an unsigned 32-bit value.
    /// </summary>
    readonly uint mTotalTicks;

    /// <summary>
    /// Initializes a new instance of the <see cref="UnixDateTime"/> structure.
    /// </summary>
    /// <param name="pTotalTicks">The ticks.</param>
    public UnixDateTime(uint pTotalTicks) {
      mTotalTicks = pTotalTicks;
    }

    /// <summary>
    /// Gets the total number of ticks.
    /// </summary>
    public uint TotalTicks { get { return mTotalTicks; } }

    /// <summary>
    /// Gets the total seconds.
    /// </summary>
    public uint TotalSeconds { get { return mTotalTicks; } }

    /// <summary>
    /// 得到指定时间对应的 Unix 时间。
    /// </summary>
    /// <param name="pDt"></param>
    public static UnixDateTime ToUnixDateTime(DateTime pDt) {
      // DateTime.Kind is ignored. Local and UTC times are both measured from an unspecified-kind
      // epoch.
      TimeSpan ts = pDt.Subtract(new DateTime(1970, 1, 1));
      // 10,000,000 ticks make one second, and the division truncates. For example, 1970-01-02
      // 00:00:00.9 gives 86400.
      long vTotalSeconds = ts.Ticks / 10000000;
      UnixDateTime vUdt = new UnixDateTime((uint)vTotalSeconds);
      return vUdt;
    }

    /// <summary>
    /// 得到 Unix 时间对应的 DateTime 对象。
    /// </summary>
    /// <param name="pUdt"></param>
    public static DateTime ToDateTime(UnixDateTime pUdt) {
      // The result has Kind Unspecified.
      DateTime dt = new DateTime(1970, 1, 1);
      dt = dt.AddSeconds(pUdt.TotalSeconds);
      return dt;
    }

    /// <summary>
    /// Gets the date time.
    /// </summary>
    /// <param name="unixTime">The unix time.</param>
    /// <returns></returns>
    public static DateTime ToDateTime(uint unixTime) {
      DateTime datetime = new DateTime(1970, 1, 1);
      datetime = datetime.AddSeconds(unixTime);
      return datetime;
    }
  }
}
