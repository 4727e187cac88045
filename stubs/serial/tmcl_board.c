/* Stand-in for the stage controller board on COM3, a device that is not rebuilt: a TMCL module at
   address 1 with motors 0, 1 and 2. Moves complete at once, so an axis always stands. Each axis has
   a right limit switch; the axes power up off it. BoardSetDeckLid sets the deck-lid input for
   tests. */
#include <stdint.h>
#include <string.h>

#define MODULE_ADDRESS 1
#define REPLY_ADDRESS 2
#define AXES 3
#define SUPPLY_VOLTAGE 240

enum { STATUS_OK = 100, WRONG_CHECKSUM = 1, INVALID_COMMAND = 2, WRONG_TYPE = 3, INVALID_VALUE = 4 };

static const char FIRMWARE[8] = { '3', '5', '1', 'V', '1', '.', '0', '9' };

static int32_t axisParameters[AXES][256];
static int32_t actualPosition[AXES];
static int32_t targetPosition[AXES];
static int32_t rightSwitchPosition[AXES] = { 500000, 500000, 500000 };
static int32_t globalParameters[256][256];
static int32_t outputs[256][256];
static int32_t deckLid;

void BoardSetDeckLid(int open)
{
    deckLid = open;
}

/* The actual position takes a new value where the axis stands; the switch keeps its place. */
static void SetActualPosition(int motor, int32_t value)
{
    rightSwitchPosition[motor] += value - actualPosition[motor];
    actualPosition[motor] = targetPosition[motor] = value;
}

static int AxisCommand(int command, int type, int motor, int32_t value, int32_t *result)
{
    switch (command)
    {
    case 1: /* ROR */
        actualPosition[motor] = targetPosition[motor] = rightSwitchPosition[motor];
        break;
    case 3: /* MST */
        targetPosition[motor] = actualPosition[motor];
        break;
    case 4: /* MVP */
        if (type == 0)
            targetPosition[motor] = value;
        else if (type == 1)
            targetPosition[motor] = actualPosition[motor] + value;
        else
            return WRONG_TYPE;
        actualPosition[motor] = targetPosition[motor];
        break;
    case 5: /* SAP */
        axisParameters[motor][type] = value;
        if (type == 1)
            SetActualPosition(motor, value);
        break;
    case 6: /* GAP */
        if (type == 1)
            *result = actualPosition[motor];
        else if (type == 3)
            *result = 0;
        else if (type == 8)
            *result = actualPosition[motor] == targetPosition[motor];
        else if (type == 10)
            *result = actualPosition[motor] == rightSwitchPosition[motor];
        else
            *result = axisParameters[motor][type];
        break;
    case 13: /* RFS: the search ends at once on the switch, which becomes position 0 */
        if (type == 0)
        {
            actualPosition[motor] = targetPosition[motor] = rightSwitchPosition[motor];
            SetActualPosition(motor, 0);
        }
        else if (type == 2)
            *result = 0;
        else if (type != 1)
            return WRONG_TYPE;
        break;
    }
    return STATUS_OK;
}

void BoardCommand(const unsigned char *command, unsigned char *reply)
{
    int type = command[2], motorOrBank = command[3];
    int32_t value = (int32_t)((uint32_t)command[4] << 24 | (uint32_t)command[5] << 16 | (uint32_t)command[6] << 8 | command[7]);
    int32_t result = value;
    int status = STATUS_OK;
    unsigned char sum = 0;
    int i;

    for (i = 0; i < 8; i++)
        sum += command[i];
    if (sum != command[8])
        status = WRONG_CHECKSUM;
    else if (command[1] == 136)
    {
        reply[0] = REPLY_ADDRESS;
        memcpy(reply + 1, FIRMWARE, sizeof FIRMWARE);
        return;
    }
    else
    {
        switch (command[1])
        {
        case 1: case 3: case 4: case 5: case 6: case 13:
            status = motorOrBank < AXES ? AxisCommand(command[1], type, motorOrBank, value, &result) : INVALID_VALUE;
            break;
        case 9: /* SGP */
            globalParameters[type][motorOrBank] = value;
            break;
        case 14: /* SIO */
            outputs[type][motorOrBank] = value;
            break;
        case 15: /* GIO: port 5 bank 0 is the deck lid, port 8 bank 1 the supply in tenths of a volt */
            result = (type == 5 && motorOrBank == 0) ? deckLid : (type == 8 && motorOrBank == 1) ? SUPPLY_VOLTAGE : 0;
            break;
        default:
            status = INVALID_COMMAND;
            break;
        }
    }
    reply[0] = REPLY_ADDRESS;
    reply[1] = MODULE_ADDRESS;
    reply[2] = (unsigned char)status;
    reply[3] = command[1];
    reply[4] = (unsigned char)(result >> 24);
    reply[5] = (unsigned char)(result >> 16);
    reply[6] = (unsigned char)(result >> 8);
    reply[7] = (unsigned char)result;
    for (sum = 0, i = 0; i < 8; i++)
        sum += reply[i];
    reply[8] = sum;
}
