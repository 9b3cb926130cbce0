/* Stand-in for the Windows advapi32 library: the one function the service calls, SetServiceStatus,
   which tells the Service Control Manager the service's state. Nothing here listens: it accepts. */
int SetServiceStatus(void *handle, void *serviceStatus)
{
    return handle != 0 || serviceStatus != 0;
}
