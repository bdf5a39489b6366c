/*
 * Stand-in for online.dll, the device library of the online access, which switches the tunnel of
 * the device connection. It is not rebuilt here: each function answers 0 (allowed, done), or the
 * number in the environment variable it names, so that a refused switch can be tried:
 *   ONLINE_TUNNEL_SWITCH_CHECK   answer of OnlDll_TunnelSwitchCheck
 *   ONLINE_TUNNEL_SWITCH_ONOFF   answer of OnlDll_TunnelSwitchOnOff
 * Built to libonline.so, which Mono loads for DllImport("online.dll").
 */
#include <stdlib.h>

static int answer(const char *variable)
{
    const char *value = getenv(variable);
    return value ? atoi(value) : 0;
}

int OnlDll_TunnelSwitchCheck(void)
{
    return answer("ONLINE_TUNNEL_SWITCH_CHECK");
}

int OnlDll_TunnelSwitchOnOff(void)
{
    return answer("ONLINE_TUNNEL_SWITCH_ONOFF");
}
