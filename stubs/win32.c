/* Stand-in for the two Win32 calls the program makes (not available under Mono):
 * AttachConsole (kernel32.dll, served through LD_PRELOAD) and SetProcessDPIAware
 * (user32.dll, probed as libuser32.so). A process here already writes to its terminal and
 * has no DPI scaling to switch, so both only report success. */
int AttachConsole(int processId) { (void)processId; return 1; }
int SetProcessDPIAware(void) { return 1; }
