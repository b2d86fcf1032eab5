/* Stand-in for Windows' mpr.dll (network connections with a sign-in), built into libmpr.so:
   it accepts every connection and its cancellation, so that the share is reached with the
   current user's own rights. */
int WNetUseConnection(void *owner, void *resource, const char *password, const char *user,
                      int flags, char *accessName, void *bufferSize, void *result)
{
    return 0;
}

int WNetCancelConnection2(const char *name, int flags, int force)
{
    return 0;
}
