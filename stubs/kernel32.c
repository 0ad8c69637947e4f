/* Stand-in for Windows' kernel32 CopyMemory, which the plug-ins import from "kernel32.dll".
   Stubs.csproj builds it with cc into libkernel32.dll.so, a name the .NET runtime loads for it. */
#include <string.h>

void CopyMemory(void *dest, const void *src, unsigned int count)
{
    memcpy(dest, src, count);
}
