/* Stand-in for Windows' user32.dll under Mono on Linux. It exports the two calls the main window
   makes without catching a missing library: the animation setting (reported as on) and the
   release of an icon handle, which Mono's drawing layer frees itself. */
int SystemParametersInfo(unsigned int action, unsigned int parameter, int *value, unsigned int flags)
{
    (void)action; (void)parameter; (void)flags;
    if (value) *value = 1;
    return 1;
}

int DestroyIcon(void *icon)
{
    (void)icon;
    return 1;
}
