/* Stand-in for Windows' user32.dll: the one function the client calls. Mono loads it as libuser32.so. */
int SetProcessDPIAware(void) { return 1; }
