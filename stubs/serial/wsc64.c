/* Stand-in for the serial library wsc64.dll: the seven Sio functions that WSC4CSerialCOM binds.
   Ports are numbered from 0 (COM1). The stage controller board of tmcl_board.c sits on COM3:
   what SioPuts sends to that port goes to the board nine bytes at a time, and its replies wait
   in the port's receive queue. SioKeyCode refuses every key. BoardSetConnected unplugs the board's
   cable for tests: it then hears nothing and sends no reply. */
#include <string.h>

#define PORT_COUNT 32
#define QUEUE_SIZE 2048
#define FRAME_SIZE 9
#define BOARD_PORT 2

#define WSC_IE_BADID -1
#define WSC_IE_NOPEN -3
#define WSC_EXPIRED -104

void BoardCommand(const unsigned char *command, unsigned char *reply);

typedef struct
{
    int open;
    unsigned char rxQueue[QUEUE_SIZE];
    int rxHead;
    int rxCount;
    unsigned char frame[FRAME_SIZE];
    int frameLength;
} Port;

static Port ports[PORT_COUNT];
static int boardConnected = 1;

void BoardSetConnected(int connected)
{
    boardConnected = connected;
}

static Port *OpenPort(int port)
{
    if (port < 0 || port >= PORT_COUNT || !ports[port].open)
        return NULL;
    return &ports[port];
}

int SioKeyCode(int keyCode)
{
    (void)keyCode;
    return WSC_EXPIRED;
}

int SioReset(int port, int rxQueueSize, int txQueueSize)
{
    (void)rxQueueSize;
    (void)txQueueSize;
    if (port < 0 || port >= PORT_COUNT)
        return WSC_IE_BADID;
    memset(&ports[port], 0, sizeof ports[port]);
    ports[port].open = 1;
    return 0;
}

int SioDone(int port)
{
    Port *p = OpenPort(port);
    if (p == NULL)
        return WSC_IE_NOPEN;
    p->open = 0;
    return 0;
}

int SioPuts(int port, const unsigned char *buffer, int count)
{
    Port *p = OpenPort(port);
    unsigned char reply[FRAME_SIZE];
    int i, j;

    if (p == NULL)
        return WSC_IE_NOPEN;
    for (i = 0; i < count; i++)
    {
        p->frame[p->frameLength++] = buffer[i];
        if (p->frameLength < FRAME_SIZE)
            continue;
        p->frameLength = 0;
        if (port != BOARD_PORT || !boardConnected)
            continue;
        BoardCommand(p->frame, reply);
        for (j = 0; j < FRAME_SIZE && p->rxCount < QUEUE_SIZE; j++)
            p->rxQueue[(p->rxHead + p->rxCount++) % QUEUE_SIZE] = reply[j];
    }
    return count;
}

int SioGets(int port, unsigned char *buffer, int count)
{
    Port *p = OpenPort(port);
    int n;

    if (p == NULL)
        return WSC_IE_NOPEN;
    for (n = 0; n < count && p->rxCount > 0; n++, p->rxCount--)
    {
        buffer[n] = p->rxQueue[p->rxHead];
        p->rxHead = (p->rxHead + 1) % QUEUE_SIZE;
    }
    return n;
}

int SioRxQue(int port)
{
    Port *p = OpenPort(port);
    return p == NULL ? WSC_IE_NOPEN : p->rxCount;
}

int SioTxQue(int port)
{
    return OpenPort(port) == NULL ? WSC_IE_NOPEN : 0;
}
