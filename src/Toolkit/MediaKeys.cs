using System;
using System.Runtime.InteropServices;

namespace WeltaNor.Toolkit
{
    /// <summary>
    /// Simulates pressing media keys.
    /// </summary>
    public class MediaKeys
    {
        /// <summary>
        /// Media key codes.
        /// </summary>
        private const byte VK_BROWSER_BACK = 0xA6;
        private const byte VK_BROWSER_FORWARD = 0xA7;
        private const byte VK_BROWSER_REFRESH = 0xA8;
        private const byte VK_BROWSER_STOP = 0xA9;
        private const byte VK_BROWSER_SEARCH = 0xAA;
        private const byte VK_BROWSER_FAVORITES = 0xAB;
        private const byte VK_BROWSER_HOME = 0xAC;

        /// <summary>
        /// These codes must stay bytes to match the key parameter of keybd_event.
        /// </summary>
        private const byte VK_VOLUME_MUTE = 0xAD;
        private const byte VK_VOLUME_DOWN = 0xAE;
        private const byte VK_VOLUME_UP = 0xAF;
        
        private const byte VK_MEDIA_NEXT_TRACK = 0xB0;
        private const byte VK_MEDIA_PREV_TRACK = 0xB1;
        private const byte VK_MEDIA_STOP = 0xB2;                // Stop media key.
        private const byte VK_MEDIA_PLAY_PAUSE = 0xB3;          // Play/Pause media key.
        
        private const byte VK_LAUNCH_MAIL = 0xB4;
        private const byte VK_LAUNCH_MEDIA_SELECT = 0xB5;
        private const byte VK_LAUNCH_APP1 = 0xB6;
        private const byte VK_LAUNCH_APP2 = 0xB7;

        /// <summary>
        /// The flag that sends a key's release.
        /// </summary>
        private const uint KEYEVENTF_KEYUP = 0x0002;

        /// <summary>
        /// Sends a virtual key to the current application.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern void keybd_event(byte virtualKeyCode, byte scancode, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Presses and releases a key.
        /// </summary>
        private static void Press(byte key)
        {
            // Flags 0 injects the key-down transition into the system input stream and
            // KEYEVENTF_KEYUP the key-up that releases it; scan code 0 leaves the virtual-key code
            // as the only key identity.
            keybd_event(key, 0, 0, UIntPtr.Zero);
            keybd_event(key, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>
        /// Sets the current page to the Home page.
        /// </summary>
        public static void LauchWebHome()
        {
            Press(VK_BROWSER_HOME);
        }

        /// <summary>
        /// Launches the Web browser page with the default search provider.
        /// </summary>
        public static void LauchWebSearch()
        {
            Press(VK_BROWSER_SEARCH);
        }

        /// <summary>
        /// Launches the default mail application.
        /// </summary>
        public static void LaunchMail()
        {
            Press(VK_LAUNCH_MAIL);
        }

        /// <summary>
        /// Launches the Media Player app.
        /// </summary>
        public static void LaunchMediaPlayer()
        {
            Press(VK_LAUNCH_MEDIA_SELECT);
        }

        /// <summary>
        /// Toggles the state of the media player.
        /// If the media player is playing, it pauses; 
        /// otherwise, it starts the currently selected playback item.
        /// </summary>
        public static void TogglePlayPause()
        {
            // One call both starts and pauses, so a caller can't ask for a given state directly.
            // Two calls in a row return to where they began.
            Press(VK_MEDIA_PLAY_PAUSE);
        }

        /// <summary>
        /// Stops the media player of the current selection (if the selection supports it).
        /// </summary>
        public static void Stop()
        {
            Press(VK_MEDIA_STOP);
        }

        /// <summary>
        /// Skips to the next track for the media player of the current selection (if the selection supports it).
        /// </summary>
        public static void SkipNext()
        {
            Press(VK_MEDIA_NEXT_TRACK);
        }

        /// <summary>
        /// Skips to the previous track for the media player of the current selection (if the selection supports it).
        /// </summary>
        public static void SkipPrev()
        {
            Press(VK_MEDIA_PREV_TRACK);
        }

        /// <summary>
        /// Increases the volume by one value. The System decides the amount for 1 step.
        /// </summary>
        public static void VolumeUp()
        {
            // Each call is one step, so raising by three steps takes three calls. There is no way
            // to set an absolute level here.
            Press(VK_VOLUME_UP);
        }

        /// <summary>
        /// Decreases the volume by one value. The System decides the amount for 1 step.
        /// </summary>
        public static void VolumeDown()
        {
            Press(VK_VOLUME_DOWN);
        }

        /// <summary>
        /// Toggle volume ON/OFF.
        /// </summary>
        public static void ToggleMute()
        {
            // Mute is also a toggle, and the current mute state is never read, so callers must
            // track it themselves if they need it.
            Press(VK_VOLUME_MUTE);
        }
    }
}
