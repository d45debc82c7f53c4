namespace QUANOVAN.Eula.Util {
    /// <summary>
    /// 枚举值
    /// </summary>
    public enum GeneralExceptionCode {
        /// <summary>
        /// 未定义
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// 对话框执行异常情况
        /// </summary>
        DialogCancel = 1
    }
}
