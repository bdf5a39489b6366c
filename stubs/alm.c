/*
 * Stand-in for alm.dll, the library of the licence manager, a licence server that can't be had
 * here. It refuses every command (grant and free alike), always, with ALM_REFUSED: no licence is
 * ever granted through it. Built to libalm.so, which Mono loads for DllImport("alm.dll").
 */
#include <stdint.h>

#define ALM_REFUSED 13

int AlmExecuteCommand(const uint16_t *xmlCommand)
{
    (void)xmlCommand;
    return ALM_REFUSED;
}
