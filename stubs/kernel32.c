/* Stand-in for kernel32's SetThreadExecutionState (Windows power API) under Mono:
   there is no such call here, so it keeps no state and answers as Windows does
   with the previous state (none). Mapped by the dllmap in src/App.config. */
unsigned int SetThreadExecutionState(unsigned int flags)
{
    (void)flags;
    return 0x80000000u;
}
