/* Stand-in for Windows' kernel32.dll under Mono on Linux: only AttachConsole, which
 * Program.Main calls before command-line mode. The process already writes to its
 * terminal here, so attaching always succeeds. */
int AttachConsole(int processId)
{
    (void)processId;
    return 1;
}
