/* Stand-in for User32.dll's keybd_event, loaded by Mono as libUser32.so: each key sent is printed
 * on standard error with its virtual-key code in hex and kept for a test. */
#include <stdint.h>
#include <stdio.h>

static volatile int last_key = -1, last_flags = -1;

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra)
{
    fprintf(stderr, "keybd_event 0x%02X%s\n", vk, (flags & 2) ? " up" : "");
    last_key = vk;
    last_flags = flags;
}

int LastVirtualKey(void)
{
    return last_key;
}

int LastKeyFlags(void)
{
    return last_flags;
}
