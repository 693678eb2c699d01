// Stand-in for the XInput gamepad (xinput1_4.dll / xinput1_3.dll): XInputGetState returns the pad state the start program set with StandInSetPadState.
#include <stdint.h>

typedef struct { uint16_t buttons; uint8_t leftTrigger, rightTrigger; int16_t lx, ly, rx, ry; } Pad;
typedef struct { uint32_t packet; Pad pad; } State;

static State slots[4];
static int connected[4];

uint32_t XInputGetState(uint32_t index, State *state) {
    if (index >= 4 || !state) return 160;   /* ERROR_BAD_ARGUMENTS */
    if (!connected[index]) return 1167;     /* ERROR_DEVICE_NOT_CONNECTED */
    *state = slots[index];
    return 0;
}

void StandInSetPadState(uint32_t index, uint16_t buttons, uint8_t leftTrigger, uint8_t rightTrigger) {
    if (index >= 4) return;
    Pad *p = &slots[index].pad;
    if (!connected[index] || p->buttons != buttons || p->leftTrigger != leftTrigger || p->rightTrigger != rightTrigger) slots[index].packet++;
    p->buttons = buttons; p->leftTrigger = leftTrigger; p->rightTrigger = rightTrigger;
    connected[index] = 1;
}
