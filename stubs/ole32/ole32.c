/* Stand-in for Ole32.dll: CoRegisterMessageFilter, which CMessageFilter calls. There is no
   COM here, so no call is ever rejected and the filter has nothing to do: it returns S_OK. */
int CoRegisterMessageFilter(void *newFilter, void **oldFilter)
{
    if (oldFilter)
        *oldFilter = 0;
    return 0;
}
