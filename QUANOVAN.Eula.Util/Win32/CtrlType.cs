namespace QUANOVAN.Eula.Util.Win32 {
  // https://msdn.microsoft.com/en-us/library/windows/desktop/ms683242(v=vs.85).aspx
  public enum CtrlType {
    // Handle the CTRL+C signal.
    CTRL_C_EVENT = 0,
    /// <summary>
    /// The numbers match the Windows console control codes. Values 3 and 4 are not used.
    /// </summary>
    CTRL_BREAK_EVENT = 1,
    // Handles the CTRL+CLOSE event.
    CTRL_CLOSE_EVENT = 2,
    // Handles the user logoff event. Not Supported in GUI applications
    CTRL_LOGOFF_EVENT = 5,
    // Handles the computer system shutdown event. Not Supported in GUI applications
    CTRL_SHUTDOWN_EVENT = 6
  }
}
