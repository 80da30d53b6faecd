/* Stand-in for Windows' wininet.dll: only InternetSetOption, which SystemProxy.Notify calls to tell
   WinINet clients that the proxy settings changed. There are no such clients here, so it does
   nothing and answers TRUE. Built with gcc to libwininet.so beside TordaNia.exe, where Mono finds it
   for [DllImport("wininet.dll")]. */
int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    (void)hInternet; (void)dwOption; (void)lpBuffer; (void)dwBufferLength;
    return 1;
}
