/*
 * Turns a scale reading into two fixed-width text lines for a customer pole display and pushes
 * them, with the raw numbers, to whatever display components the host process has loaded.
 * MirrorReadingToPole builds the lines. SendToDisplayPolePlugin then finds targets purely by
 * reflection: matching plugin objects from a static Plugins collection on the host app type, and
 * static methods on a display manager type. Each target found receives the same values in turn.
 * Missing types or members are skipped silently, and exceptions are logged only at Debug level.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Dynamic;
using NLog;
using WeighingScale.Models;

namespace WeighingScale.Services
{
    public static class PoleDisplayBridge
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Automatically formats and streams the current scale readings to active DisplayPole screens
        /// </summary>
        public static void MirrorReadingToPole(ScaleReading reading, bool isCenter = false, int displayLength = 20)
        {
            // A null reading sends nothing to any display.
            if (reading == null) return;

            try
            {
                string line1 = "";
                string line2 = "";
                // Null prices become zero for the numeric values passed on. The text lines below
                // test the nullable values themselves, so a missing price shows as blank or as a
                // stability word, not as 0.
                decimal rate = reading.UnitPrice ?? 0m;
                decimal amount = reading.TotalPrice ?? 0m;

                // 1. Format display text lines based on available item details in POS
                if (!string.IsNullOrWhiteSpace(reading.ItemName))
                {
                    // Display line 1: [Item Name 10 characters] + [Net Weight + unit]
                    string cleanName = reading.ItemName.Length > 10 ? reading.ItemName.Substring(0, 10) : reading.ItemName;
                    // The name is cut to 10 characters and padded so that the weight sits flush
                    // right within displayLength. Example: "Tomatoes" at 1.25 kg gives "1.250kg"
                    // (7 characters) and a pad of 13, so the line is "Tomatoes", five spaces, then
                    // the weight: 20 characters.
                    string weightStr = $"{reading.NetWeight:F3}{reading.Unit}";
                    
                    int pad = displayLength - weightStr.Length;
                    line1 = cleanName.PadRight(pad) + weightStr;

                    // Display line 2: [Unit Rate] + [Display Amount/Stable state]
                    string rateStr = reading.UnitPrice != null ? $"@{reading.UnitPrice.Value:F0}" : "";
                    // The rate prints with no decimals after an @ sign. The amount prints with two
                    // decimals after "Rs"; without a total, the stability word takes the amount's
                    // place on the right.
                    string amountStr = reading.TotalPrice != null ? $"Rs {reading.TotalPrice.Value:F2}" : (reading.IsStable ? "STABLE" : "MOTION");

                    int pad2 = displayLength - amountStr.Length;
                    // Example: UnitPrice 80 and TotalPrice 100 give "@80" padded to 11 characters,
                    // then "Rs 100.00" (9 characters), for 20 in all.
                    line2 = rateStr.PadRight(pad2) + amountStr;
                }
                else
                {
                    // Standard scale weight line
                    line1 = "SCALE READING:".PadRight(displayLength);
                    string wgt = $"{reading.NetWeight:F3} {reading.Unit}";
                    string stab = reading.IsStable ? "STABLE" : "MOTION";
                    
                    int p2 = displayLength - wgt.Length;
                    line2 = stab.PadRight(p2) + wgt;
                }

                // 2. Stream text to DisplayPole using DisplayPole plugin send commands
                SendToDisplayPolePlugin(line1, line2, reading.ItemName, reading.NetWeight, rate, amount, reading.IsStable);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Could not mirror reading to pole display");
            }
        }

        /// <summary>
        /// One try block covers all targets, so an exception from one plugin's call ends the plugin
        /// loop and also skips the display manager calls that follow.
        /// </summary>
        private static void SendToDisplayPolePlugin(string line1, string line2, string itemName, decimal weight, decimal unitPrice, decimal totalPrice, bool isStable)
        {
            try
            {
                // Find InventoryPlus.App type
                var appType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("InventoryPlus.App"))
                    .FirstOrDefault(t => t != null);

                if (appType != null)
                {
                    var pluginsProp = appType.GetProperty("Plugins", BindingFlags.Public | BindingFlags.Static);
                    var plugins = pluginsProp?.GetValue(null) as IEnumerable;

                    if (plugins != null)
                    {
                        foreach (var p in plugins)
                        {
                            if (p == null) continue;
                            var pType = p.GetType();
                            // Matches either the simple type name or a substring of the full name,
                            // so every matching instance in the collection receives the lines.
                            if (pType.Name == "DisplayLine" || pType.FullName.Contains("DisplayPole"))
                            {
                                // Found DisplayPole plugin component, invoke its Func method
                                var funcMethod = pType.GetMethod("Func", new[] { typeof(object) });
                                if (funcMethod != null)
                                {
                                    // Construct parameters as ExpandoObject dynamic arguments
                                    dynamic args = new ExpandoObject();
                                    args.firstLine = line1;
                                    args.secondLine = line2;
                                    args.itemName = itemName;
                                    args.weight = weight;
                                    args.unitPrice = unitPrice;
                                    args.totalPrice = totalPrice;
                                    args.isStable = isStable;

                                    funcMethod.Invoke(p, new object[] { args });
                                }
                            }
                        }
                    }
                }

                // 3. Direct SendMessage and SendSegmentReading calls on DisplayPole.DisplayManager if present
                var displayManagerType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("DisplayPole.DisplayManager"))
                    .FirstOrDefault(t => t != null);

                if (displayManagerType != null)
                {
                    // Display general text
                    var sendMsgMethod = displayManagerType.GetMethod("SendMessage", new[] { typeof(string), typeof(string), typeof(bool) });
                    if (sendMsgMethod != null)
                    {
                        // Invoked statically with a null target, carrying the same two lines the
                        // plugins received and false as the third argument.
                        sendMsgMethod.Invoke(null, new object[] { line1, line2, false });
                    }

                    // Display weighing segment values
                    var sendSegMethod = displayManagerType.GetMethod("SendSegmentReading", new[] { typeof(decimal), typeof(decimal), typeof(decimal), typeof(bool) });
                    if (sendSegMethod != null)
                    {
                        // These are the zero-defaulted numbers from MirrorReadingToPole, so a
                        // reading without prices sends 0 here.
                        sendSegMethod.Invoke(null, new object[] { weight, unitPrice, totalPrice, isStable });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Error dispatching text to DisplayPole");
            }
        }
    }
}
