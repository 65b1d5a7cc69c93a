/*
 * Polls the first connected gamepad through SDL3 and reduces it to a bitmask of menu-style
 * actions. Initialize must succeed before TryRead does anything. Each TryRead pumps SDL events,
 * drops a pad that has disconnected, and opens the first pad that will open when none is held. It
 * then ORs the d-pad, face, start and shoulder buttons with left-stick directions into one mask.
 * The open pad handle and the initialized flag are the only state, and Dispose releases both;
 * NewlyPressed turns two successive masks into fresh presses.
 */
namespace JalveTix
{
    internal sealed class LinuxGamepad : System.IDisposable
    {
        /// <summary>
        /// Subsystem flag passed to both SDL_InitSubSystem and SDL_QuitSubSystem, so the init and
        /// quit calls stay paired.
        /// </summary>
        private const uint InitGamepad = 0x00002000;
        /// <summary>
        /// Button indices given to SDL_GetGamepadButton; TryRead reads each one and maps it to one
        /// action bit below.
        /// </summary>
        private const int South = 0;
        private const int East = 1;
        private const int Start = 6;
        private const int LeftShoulder = 9;
        private const int RightShoulder = 10;
        private const int DpadUp = 11;
        private const int DpadDown = 12;
        private const int DpadLeft = 13;
        private const int DpadRight = 14;
        /// <summary>
        /// Axis indices given to SDL_GetGamepadAxis for the left stick's horizontal and vertical
        /// position.
        /// </summary>
        private const int LeftX = 0;
        private const int LeftY = 1;
        /// <summary>
        /// Action bits are distinct powers of two, so any mix of them fits in one uint and can be
        /// tested with a bitwise AND.
        /// </summary>
        private const uint Up = 1;
        private const uint Down = 2;
        private const uint Left = 4;
        private const uint Right = 8;
        private const uint Confirm = 16;
        private const uint Back = 32;
        private const uint Menu = 64;
        private const uint Previous = 128;
        private const uint Next = 256;
        /// <summary>
        /// Stick deflection must exceed this magnitude on either side of zero before Directions
        /// reports it; smaller readings count as centered.
        /// </summary>
        private const short DeadZone = 16000;

        /// <summary>
        /// Handle of the currently open pad, or IntPtr.Zero when none is open; TryRead reopens on
        /// demand.
        /// </summary>
        private System.IntPtr gamepad;
        /// <summary>
        /// Set to true only when SDL_InitSubSystem succeeds, and reset by Dispose after it quits
        /// the subsystem.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Public copies of the private action bits, for callers that test the mask returned by
        /// TryRead or NewlyPressed.
        /// </summary>
        public const uint UpButton = Up;
        public const uint DownButton = Down;
        public const uint LeftButton = Left;
        public const uint RightButton = Right;
        public const uint ConfirmButton = Confirm;
        public const uint BackButton = Back;
        public const uint MenuButton = Menu;
        public const uint PreviousButton = Previous;
        public const uint NextButton = Next;

        /// <summary>
        /// Native SDL3 entry points, bound by name when first called, so a missing library or
        /// symbol shows up as an exception at that call, which Initialize catches. The one-byte
        /// bool returns are marshaled as I1.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private static extern bool SDL_InitSubSystem(uint flags);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void SDL_QuitSubSystem(uint flags);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void SDL_PumpEvents();

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.IntPtr SDL_GetGamepads(out int count);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.IntPtr SDL_OpenGamepad(int instanceId);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private static extern bool SDL_GamepadConnected(System.IntPtr gamepad);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void SDL_CloseGamepad(System.IntPtr gamepad);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private static extern bool SDL_GetGamepadButton(System.IntPtr gamepad, int button);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern short SDL_GetGamepadAxis(System.IntPtr gamepad, int axis);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void SDL_free(System.IntPtr memory);

        [System.Runtime.InteropServices.DllImport("SDL3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.IntPtr SDL_GetError();

        /// <summary>
        /// Returns true with an empty error when the subsystem starts. Otherwise it returns false
        /// and fills error from SDL_GetError or from the load exception; the catch paths do not set
        /// initialized.
        /// </summary>
        public bool Initialize(out string error)
        {
            try
            {
                initialized = SDL_InitSubSystem(InitGamepad);
                error = initialized ? "" : SdlError();
                return initialized;
            }
            catch (System.DllNotFoundException ex)
            {
                error = "SDL3 could not be loaded: " + ex.Message;
                return false;
            }
            catch (System.EntryPointNotFoundException ex)
            {
                error = "SDL3 gamepad support is unavailable: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false with buttons = 0 when not initialized or when no pad can be opened.
        /// Otherwise it returns true with the merged mask, which is still 0 if nothing is held.
        /// </summary>
        public bool TryRead(out uint buttons)
        {
            buttons = 0;
            if (!initialized)
            {
                return false;
            }

            // Pumping refreshes SDL's input and connection state; without it the connection,
            // button and axis queries below would see stale values.
            SDL_PumpEvents();
            // A pad unplugged since the last read is closed and forgotten, so the next step can
            // pick up another connected pad.
            if (gamepad != System.IntPtr.Zero && !SDL_GamepadConnected(gamepad))
            {
                SDL_CloseGamepad(gamepad);
                gamepad = System.IntPtr.Zero;
            }

            // Also reached on the first read after Initialize, since no pad is opened before then.
            if (gamepad == System.IntPtr.Zero)
            {
                OpenFirstConnected();
            }

            if (gamepad == System.IntPtr.Zero)
            {
                return false;
            }

            // Example: d-pad up plus the south button gives Up | Confirm = 1 | 16 = 17.
            if (SDL_GetGamepadButton(gamepad, DpadUp))
            {
                buttons |= Up;
            }

            if (SDL_GetGamepadButton(gamepad, DpadDown))
            {
                buttons |= Down;
            }

            if (SDL_GetGamepadButton(gamepad, DpadLeft))
            {
                buttons |= Left;
            }

            if (SDL_GetGamepadButton(gamepad, DpadRight))
            {
                buttons |= Right;
            }

            if (SDL_GetGamepadButton(gamepad, South))
            {
                buttons |= Confirm;
            }

            if (SDL_GetGamepadButton(gamepad, East))
            {
                buttons |= Back;
            }

            if (SDL_GetGamepadButton(gamepad, Start))
            {
                buttons |= Menu;
            }

            if (SDL_GetGamepadButton(gamepad, LeftShoulder))
            {
                buttons |= Previous;
            }

            if (SDL_GetGamepadButton(gamepad, RightShoulder))
            {
                buttons |= Next;
            }

            // Stick directions are ORed into the same bits as the d-pad, so either source can set
            // Up, Down, Left or Right.
            var x = SDL_GetGamepadAxis(gamepad, LeftX);
            var y = SDL_GetGamepadAxis(gamepad, LeftY);
            buttons |= Directions(x, y);
            return true;
        }

        /// <summary>
        /// Gets SDL's array of instance ids and tries them in order, stopping at the first that
        /// opens; if none opens, gamepad stays IntPtr.Zero.
        /// </summary>
        private void OpenFirstConnected()
        {
            // A null array means SDL returned no list; count is not used then.
            var ids = SDL_GetGamepads(out var count);
            if (ids == System.IntPtr.Zero)
            {
                return;
            }

            try
            {
                for (var i = 0; i < count; i++)
                {
                    // The array holds 32-bit ids, so entry i sits at byte offset i * 4.
                    var id = System.Runtime.InteropServices.Marshal.ReadInt32(ids, i * sizeof(int));
                    gamepad = SDL_OpenGamepad(id);
                    if (gamepad != System.IntPtr.Zero)
                    {
                        return;
                    }
                }
            }
            finally
            {
                // The id array is allocated by SDL and released with SDL_free here, both after the
                // early return inside the loop and after the loop ends.
                SDL_free(ids);
            }
        }

        /// <summary>
        /// PtrToStringUTF8 returns null for a null pointer, which falls back to the fixed message.
        /// </summary>
        private static string SdlError()
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(SDL_GetError()) ?? "unknown SDL3 error";
        }

        /// <summary>
        /// Maps raw stick values to direction bits. Example: x = -20000 and y = 10000 give Left
        /// only (4), since only x passes -DeadZone. A value of exactly 16000 still counts as
        /// centered because the tests are strict.
        /// </summary>
        public static uint Directions(short x, short y)
        {
            uint result = 0;
            if (y < -DeadZone) result |= Up;
            if (y > DeadZone) result |= Down;
            if (x < -DeadZone) result |= Left;
            if (x > DeadZone) result |= Right;
            return result;
        }

        /// <summary>
        /// Keeps bits set now but not in the previous mask, giving presses that began since the
        /// last read. For example, current 17 (Up | Confirm) and previous 1 (Up) give 16 (Confirm);
        /// held or released buttons contribute nothing.
        /// </summary>
        public static uint NewlyPressed(uint current, uint previous)
        {
            return current & ~previous;
        }

        /// <summary>
        /// Closes the pad before quitting the subsystem it belongs to. Both fields are reset, so a
        /// second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (gamepad != System.IntPtr.Zero)
            {
                SDL_CloseGamepad(gamepad);
                gamepad = System.IntPtr.Zero;
            }

            if (initialized)
            {
                SDL_QuitSubSystem(InitGamepad);
                initialized = false;
            }
        }
    }
}
