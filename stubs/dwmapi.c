/* Stand-in for Windows' DWM (dwmapi.dll): takes any window attribute and answers success. */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size) { return 0; }
