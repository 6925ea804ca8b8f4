/*
 * Stand-in for XINPUT1_4.dll, the Windows XInput controller library. This machine has no
 * XInput pad, so every valid user slot reports that no controller is connected and the
 * state packet is left unwritten, as the real library does for an empty slot.
 * Exports only what the mod calls: XInputGetState.
 */
#include <stdint.h>

#define ERROR_BAD_ARGUMENTS 160u
#define ERROR_DEVICE_NOT_CONNECTED 1167u
#define XUSER_MAX_COUNT 4u

uint32_t XInputGetState(uint32_t user_index, void *state)
{
    (void)state;
    if (user_index >= XUSER_MAX_COUNT)
        return ERROR_BAD_ARGUMENTS;
    return ERROR_DEVICE_NOT_CONNECTED;
}
