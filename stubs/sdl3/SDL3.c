/*
 * Stand-in for SDL3 (libSDL3.so) with one gamepad, for machines that have none. It holds only the
 * functions that the launcher's LinuxGamepad imports, with SDL3's signatures and its button and
 * axis numbering. The gamepad is connected while the text file named by SDL_STUB_GAMEPAD exists;
 * each SDL_PumpEvents reads it again. The file holds the held buttons by SDL's gamepad names
 * (a = south, b = east, start, leftshoulder, rightshoulder, dpup, dpdown, dpleft, dpright, ...)
 * and the left stick as leftx=<n> lefty=<n> (-32768 to 32767), separated by spaces or lines.
 *
 * Build: cc -shared -fPIC -o libSDL3.so SDL3.c
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t SDL_JoystickID;
typedef struct SDL_Gamepad { SDL_JoystickID id; } SDL_Gamepad;

/* In the order of SDL_GamepadButton, from SDL_GAMEPAD_BUTTON_SOUTH (0) on. */
static const char *const button_names[] = {
    "a", "b", "x", "y", "back", "guide", "start", "leftstick", "rightstick",
    "leftshoulder", "rightshoulder", "dpup", "dpdown", "dpleft", "dpright"
};
#define BUTTONS (int)(sizeof button_names / sizeof *button_names)

static SDL_Gamepad pad = { 1 };
static bool connected;
static bool held[BUTTONS];
static int16_t left_stick[2]; /* SDL_GAMEPAD_AXIS_LEFTX, SDL_GAMEPAD_AXIS_LEFTY */
static const char *error = "";

static int16_t axis_value(long value)
{
    return (int16_t)(value < -32768 ? -32768 : value > 32767 ? 32767 : value);
}

static void read_state(void)
{
    const char *path = getenv("SDL_STUB_GAMEPAD");
    FILE *file = path ? fopen(path, "r") : NULL;
    char word[64];
    long value;
    memset(held, 0, sizeof held);
    left_stick[0] = left_stick[1] = 0;
    connected = file != NULL;
    if (!file)
        return;
    while (fscanf(file, "%63s", word) == 1) {
        if (sscanf(word, "leftx=%ld", &value) == 1)
            left_stick[0] = axis_value(value);
        else if (sscanf(word, "lefty=%ld", &value) == 1)
            left_stick[1] = axis_value(value);
        else
            for (int i = 0; i < BUTTONS; i++)
                if (strcmp(word, button_names[i]) == 0)
                    held[i] = true;
    }
    fclose(file);
}

bool SDL_InitSubSystem(uint32_t flags)
{
    (void)flags;
    read_state();
    return true;
}

void SDL_QuitSubSystem(uint32_t flags)
{
    (void)flags;
}

void SDL_PumpEvents(void)
{
    read_state();
}

SDL_JoystickID *SDL_GetGamepads(int *count)
{
    SDL_JoystickID *ids = calloc(2, sizeof *ids);
    if (!ids) {
        error = "Out of memory";
        return NULL;
    }
    if (connected)
        ids[0] = pad.id;
    if (count)
        *count = connected ? 1 : 0;
    return ids;
}

SDL_Gamepad *SDL_OpenGamepad(SDL_JoystickID id)
{
    if (connected && id == pad.id)
        return &pad;
    error = "Gamepad is not connected";
    return NULL;
}

bool SDL_GamepadConnected(SDL_Gamepad *gamepad)
{
    return gamepad == &pad && connected;
}

void SDL_CloseGamepad(SDL_Gamepad *gamepad)
{
    (void)gamepad;
}

bool SDL_GetGamepadButton(SDL_Gamepad *gamepad, int button)
{
    return gamepad == &pad && button >= 0 && button < BUTTONS && held[button];
}

int16_t SDL_GetGamepadAxis(SDL_Gamepad *gamepad, int axis)
{
    return gamepad == &pad && axis >= 0 && axis < 2 ? left_stick[axis] : 0;
}

void SDL_free(void *memory)
{
    free(memory);
}

const char *SDL_GetError(void)
{
    return error;
}
