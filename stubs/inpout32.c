/* Stand-in for inpout32.dll, the Windows driver library that ParallelPort calls for port I/O.
 * There is no port hardware here: Inp32 and Out32 read and write a 64 KiB image of the I/O
 * address space. When INPOUT32_IMAGE names a file, the image is that file mapped shared, so
 * another process can play the device at the far end of the cable; otherwise it is plain memory. */
#include <fcntl.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <unistd.h>

static volatile unsigned char *ports;

static volatile unsigned char *image(void)
{
    if (!ports) {
        const char *path = getenv("INPOUT32_IMAGE");
        int fd = path ? open(path, O_RDWR | O_CREAT, 0644) : -1;
        void *map = fd < 0 || ftruncate(fd, 65536) ? MAP_FAILED
                  : mmap(0, 65536, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
        ports = map == MAP_FAILED ? calloc(65536, 1) : map;
    }
    return ports;
}

unsigned char Inp32(int address)
{
    return image()[address & 0xFFFF];
}

void Out32(int address, unsigned char value)
{
    image()[address & 0xFFFF] = value;
}
