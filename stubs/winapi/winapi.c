/*
 * Stand-in for the Windows timer calls that System.Threading.Delay imports from kernel32.dll
 * (Sleep), winmm.dll (timeGetDevCaps, timeBeginPeriod, timeEndPeriod) and ntdll.dll
 * (NtQueryTimerResolution, NtSetTimerResolution), for machines that have no Windows.
 * The build compiles this one file with gcc into kernel32.dll.so, winmm.dll.so and ntdll.dll.so,
 * each holding every entry point, and places them beside the binaries that load Delay.
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <stdint.h>
#include <time.h>

typedef struct
{
    uint32_t period_minimum;
    uint32_t period_maximum;
} timer_caps;

/* Longest period a multimedia timer offers, in ms. */
#define PERIOD_MAXIMUM_MS 1000000u

static int current_resolution_100ns = 0;

static long clock_resolution_ns(void)
{
    struct timespec res;
    if (clock_getres(CLOCK_MONOTONIC, &res) != 0)
        return 1000000L;
    return res.tv_sec * 1000000000L + res.tv_nsec;
}

/* The clock's resolution in 100 ns units, never below one unit. */
static int clock_resolution_100ns(void)
{
    long units = (clock_resolution_ns() + 99) / 100;
    return units < 1 ? 1 : (int)units;
}

void Sleep(uint32_t milliseconds)
{
    struct timespec left = { milliseconds / 1000, (long)(milliseconds % 1000) * 1000000L };
    while (nanosleep(&left, &left) != 0 && errno == EINTR)
        ;
}

/* The clock's resolution in whole ms, never below 1 ms. */
static uint32_t period_minimum_ms(void)
{
    long ms = (clock_resolution_ns() + 999999L) / 1000000L;
    return ms < 1 ? 1u : (uint32_t)ms;
}

int timeGetDevCaps(timer_caps *caps, int size)
{
    if (caps == 0 || size < (int)sizeof(timer_caps))
        return 97; /* TIMERR_NOCANDO */
    caps->period_minimum = period_minimum_ms();
    caps->period_maximum = PERIOD_MAXIMUM_MS;
    return 0;
}

int timeBeginPeriod(uint32_t period)
{
    (void)period;
    return 0;
}

int timeEndPeriod(uint32_t period)
{
    (void)period;
    return 0;
}

/* Coarsest (the multimedia timer's minimum period), finest and current resolution, in 100 ns
   units. */
void NtQueryTimerResolution(int *minimum, int *maximum, int *current)
{
    int finest = clock_resolution_100ns();
    *minimum = (int)period_minimum_ms() * 10000;
    *maximum = finest;
    *current = current_resolution_100ns > 0 ? current_resolution_100ns : finest;
}

/* A request finer than the clock gets the clock's resolution; a release goes back to it. */
void NtSetTimerResolution(int desired, int set, int *current)
{
    int finest = clock_resolution_100ns();
    current_resolution_100ns = set ? (desired > finest ? desired : finest) : finest;
    *current = current_resolution_100ns;
}
