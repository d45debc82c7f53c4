using System;

namespace QUANOVAN.Eula.Util {
  /// <summary>
  /// EventArgs{D1,D2}。
  /// </summary>
  /// <typeparam name="TData1"></typeparam>
  /// <typeparam name="TData2"></typeparam>
  public class EventArgs<TData1, TData2> : EventArgs {
    /// <summary>
    /// Both values are set only in the constructor and cannot change afterwards.
    /// </summary>
    readonly TData1 mData1;
    readonly TData2 mData2;

    /// <summary>
    /// Initializes a new instance of the <see cref="EventArgs&lt;TData1, TData2&gt;" />
    /// class.
    /// </summary>
    /// <param name="pData1"></param>
    /// <param name="pData2"></param>
    public EventArgs(TData1 pData1, TData2 pData2) {
      mData1 = pData1; mData2 = pData2;
    }

    /// <summary>
    /// Gets the data1.
    /// </summary>
    /// <value>The data1.</value>
    public TData1 Data1 {
      get { return mData1; }
    }

    /// <summary>
    /// Gets the data2.
    /// </summary>
    /// <value>The data2.</value>
    public TData2 Data2 {
      get { return mData2; }
    }
  }
}
