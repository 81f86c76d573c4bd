/*
 * Stand-in for NetworkDLL.dll, the native link to the transfer server, as its TCP client.
 * A packet is the SendDataCmdItem header (Pack 1, 110 bytes on 64-bit: the pointer p_data is its
 * last field) followed by data_len bytes of data; the server answers each packet with one header.
 * The port is the one set by ClientSetConnectPort, else TRANSFER_PORT, else 9000.
 * Common.dll.config maps NetworkDLL.dll onto this library off Windows.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define HEADER_SIZE (4 + 1 + 1 + 64 + 8 + 8 + 4 + 4 + 4 + 4 + (int)sizeof(void *))
#define DATA_LEN_AT 98
#define P_DATA_AT 102

static int sock = -1;
static uint32_t port;

static int send_all(const void *buffer, size_t n)
{
    for (size_t sent = 0; sent < n;) {
        ssize_t r = send(sock, (const char *)buffer + sent, n - sent, MSG_NOSIGNAL);
        if (r <= 0) return -1;
        sent += r;
    }
    return 0;
}

uint32_t ClientGetConnectPort(void)
{
    const char *env = getenv("TRANSFER_PORT");
    return port ? port : env ? (uint32_t)atoi(env) : 9000;
}

int ClientSetConnectPort(uint32_t connect_port)
{
    port = connect_port;
    return 0;
}

int ClientBasicNetExit(void)
{
    if (sock >= 0) close(sock);
    sock = -1;
    return 0;
}

/* The address comes as IPAddress.Address gives it: the bytes in network order. */
int ClientNetConnect(uint32_t server_ip)
{
    struct sockaddr_in addr;
    ClientBasicNetExit();
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((uint16_t)ClientGetConnectPort());
    addr.sin_addr.s_addr = server_ip;
    sock = socket(AF_INET, SOCK_STREAM, 0);
    if (sock < 0) return -1;
    if (connect(sock, (struct sockaddr *)&addr, sizeof addr)) {
        int e = errno;
        ClientBasicNetExit();
        errno = e;
        return -1;
    }
    return 0;
}

int32_t ClientSendPacket(const uint8_t *item)
{
    uint32_t data_len;
    void *data;
    if (sock < 0) { errno = ENOTCONN; return -1; }
    memcpy(&data_len, item + DATA_LEN_AT, 4);
    memcpy(&data, item + P_DATA_AT, sizeof data);
    if (send_all(item, HEADER_SIZE) || (data_len && send_all(data, data_len))) return -1;
    return 0;
}

/* Reads one reply header into the buffer; -1 when the link is gone. */
int ClientRecivePacket(uint8_t *buffer, uint32_t size)
{
    int got = 0;
    if (sock < 0 || size < HEADER_SIZE) { errno = ENOTCONN; return -1; }
    while (got < HEADER_SIZE) {
        ssize_t r = recv(sock, buffer + got, HEADER_SIZE - got, 0);
        if (r <= 0) { ClientBasicNetExit(); return -1; }
        got += r;
    }
    return got;
}
