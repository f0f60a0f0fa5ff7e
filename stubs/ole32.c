/* Stand-in for Windows' ole32.dll: counts COM's initialisations on each thread. */
static __thread int initialisations;

int CoInitializeEx(void *reserved, unsigned int coInit)
{
    return initialisations++ ? 1 : 0; /* S_FALSE, or S_OK the first time */
}

void CoUninitialize(void)
{
    initialisations--;
}
