/* PLACEHOLDER: replaced by the real user32 stand-in. */
int SetProcessDPIAware(void) { return 1; }
