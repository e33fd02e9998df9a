// Stand-in for the InventoryPlus host: the pole display, written to the console instead of a device.
using System;

namespace DisplayPole
{
    /// <summary>
    /// Shows two lines on the customer's pole display.
    /// </summary>
    public static class DisplayManager
    {
        /// <summary>
        /// Writes the display's two lines to the console.
        /// </summary>
        public static void SendMessage(string firstLine, string secondLine, bool isCenter)
        {
            Console.WriteLine("[Pole] " + firstLine);
            Console.WriteLine("[Pole] " + secondLine);
        }
    }
}
