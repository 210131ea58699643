using UnityEngine;

namespace prinerix.ChestCategories
{
    internal static class CategoryHud
    {
        internal static bool Available { get; set; }
        internal static bool IsOpen { get; private set; }
        internal static Container Chest { get; private set; }
        internal static CategoryHudWindow Window { get; set; }
        /// <summary>
        /// True while the window is open and through the frame after it closes: closing on frame
        /// 100 keeps this true until frame 101 ends.
        /// </summary>
        internal static bool Blocking => IsOpen || Time.frameCount <= _blockUntilFrame;
        /// <summary>
        /// At -1, no frame counts as blocked until the first Close.
        /// </summary>
        private static int _blockUntilFrame = -1;
        internal static void Open(Container chest)
        {
            // A second Open while one is showing is ignored, so Chest keeps the first container.
            if (!Available || Window == null || IsOpen)
            {
                return;
            }
            Chest = chest;
            // Set before OnOpened so that Close, called on failure, sees the HUD as open and
            // resets it.
            IsOpen = true;
            try
            {
                Window.OnOpened(chest);
                Window.enabled = true;
            }
            catch (System.Exception err)
            {
                Plugin.Log.LogError($"The category HUD could not open: {err}");
                Close();
            }
        }
        internal static void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            IsOpen = false;
            Chest = null;
            _blockUntilFrame = Time.frameCount + 1;
            if (Window != null)
            {
                Window.enabled = false;
            }
        }
    }
}
