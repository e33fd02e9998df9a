/*
 * Resolves a scanned PLU to an inventory item by reaching into the host application's inventory
 * service through reflection, using type and member names only. LookupByPLU finds the service
 * factory type among the loaded assemblies, reads its static Inventory property and invokes a
 * GetAllItems method. It then scans the returned items for a barcode, code or alias equal to the
 * trimmed PLU, ignoring case. The first match becomes an ItemLookupResult. If nothing matches or
 * any step fails, a placeholder result with zero prices is returned, so callers get null only for
 * blank input.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using NLog;

namespace WeighingScale.Services
{
    /// <summary>
    /// Represents the returned item matching details from the inventory database.
    /// </summary>
    public class ItemLookupResult
    {
        public long ItemId { get; set; }
        public string ItemName { get; set; }
        public string Barcode { get; set; }
        public string Code { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal MRP { get; set; }
        /// <summary>
        /// Defaults to "kg", and LookupByPLU also sets "kg" on every result it builds, matched or
        /// placeholder.
        /// </summary>
        public string UnitName { get; set; } = "kg";
    }

    public static class ItemLookupService
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Look up an item in the active inventory database by matching PLU, Code, or Barcode.
        /// </summary>
        public static ItemLookupResult LookupByPLU(string pluCode)
        {
            // Blank or whitespace input is the only case that returns null; every other path
            // returns a result object.
            if (string.IsNullOrWhiteSpace(pluCode))
                return null;

            // Item fields are also trimmed before comparison, so surrounding spaces on either side
            // do not prevent a match.
            var normalizedPlu = pluCode.Trim();

            try
            {
                // 1. Locate InventoryPlus.Service.ServiceFactory via Reflection (demand basis)
                var serviceFactoryType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("InventoryPlus.Service.ServiceFactory"))
                    .FirstOrDefault(t => t != null);

                if (serviceFactoryType != null)
                {
                    // Get static property "Inventory" to retrieve InventoryService instance
                    var inventoryProp = serviceFactoryType.GetProperty("Inventory", BindingFlags.Public | BindingFlags.Static);
                    var inventoryService = inventoryProp?.GetValue(null);

                    if (inventoryService != null)
                    {
                        // Get "GetAllItems" method (accepts one bool refresh parameter or parameterless overload)
                        var getAllItemsMethod = inventoryService.GetType().GetMethods()
                            .FirstOrDefault(m => m.Name == "GetAllItems" && !m.IsGenericMethod);

                        IEnumerable itemsList = null;
                        if (getAllItemsMethod != null)
                        {
                            var parameters = getAllItemsMethod.GetParameters();
                            object[] args = null;
                            // One parameter receives false, no parameters receive no arguments,
                            // and any other count receives an array of nulls. Arguments that
                            // Invoke cannot bind throw into the catch below, which ends in the
                            // placeholder result.
                            if (parameters.Length == 1)
                                args = new object[] { false };
                            else if (parameters.Length == 0)
                                args = null;
                            else
                                args = new object[parameters.Length];

                            // A return value that is not IEnumerable becomes null, and the lookup
                            // falls through to the placeholder.
                            itemsList = getAllItemsMethod.Invoke(inventoryService, args) as IEnumerable;
                        }

                        if (itemsList != null)
                        {
                            foreach (var item in itemsList)
                            {
                                if (item == null) continue;

                                var itemType = item.GetType();
                                // Property names are looked up case-sensitively and read as
                                // strings. A missing property or a non-string value gives null,
                                // and that field then takes no part in the match.
                                string itemBarcode = itemType.GetProperty("barcode")?.GetValue(item) as string;
                                string itemCode = itemType.GetProperty("code")?.GetValue(item) as string;
                                string itemAlias = itemType.GetProperty("alias")?.GetValue(item) as string;
                                string itemName = itemType.GetProperty("name")?.GetValue(item) as string;

                                // Example: PLU "abc12" matches an item whose code is " ABC12 ",
                                // because both sides are trimmed and compared ordinally ignoring
                                // case. The name is read but never compared; the first matching
                                // item in enumeration order wins.
                                bool match =
                                    (!string.IsNullOrEmpty(itemBarcode) && itemBarcode.Trim().Equals(normalizedPlu, StringComparison.OrdinalIgnoreCase)) ||
                                    (!string.IsNullOrEmpty(itemCode) && itemCode.Trim().Equals(normalizedPlu, StringComparison.OrdinalIgnoreCase)) ||
                                    (!string.IsNullOrEmpty(itemAlias) && itemAlias.Trim().Equals(normalizedPlu, StringComparison.OrdinalIgnoreCase));

                                if (match)
                                {
                                    // A missing Id, rate or mrp property defaults to zero. A value
                                    // that Convert cannot turn into a number throws, which ends
                                    // the scan and yields the placeholder.
                                    long itemId = Convert.ToInt64(itemType.GetProperty("Id")?.GetValue(item) ?? 0L);
                                    decimal rate = Convert.ToDecimal(itemType.GetProperty("rate")?.GetValue(item) ?? 0m);
                                    decimal mrp = Convert.ToDecimal(itemType.GetProperty("mrp")?.GetValue(item) ?? 0m);

                                    // The unit price prefers rate and falls back to mrp when rate
                                    // is zero or negative, e.g. rate 0 and mrp 120 give UnitPrice
                                    // 120. A missing name, barcode or code falls back to the next
                                    // field, or to the trimmed PLU.
                                    return new ItemLookupResult
                                    {
                                        ItemId = itemId,
                                        ItemName = itemName ?? itemCode ?? normalizedPlu,
                                        Barcode = itemBarcode ?? normalizedPlu,
                                        Code = itemCode ?? normalizedPlu,
                                        UnitPrice = rate > 0 ? rate : mrp,
                                        MRP = mrp,
                                        UnitName = "kg"
                                    };
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the untrimmed input, and execution continues to the placeholder return
                // below.
                _logger.Error(ex, $"Failed looking up item for PLU '{pluCode}'");
            }

            // If PLU lookup completely fails or the item is not present in local DB, return direct active PLU object
            return new ItemLookupResult
            {
                ItemId = 0,
                ItemName = "PLU " + normalizedPlu,
                Barcode = normalizedPlu,
                Code = normalizedPlu,
                UnitPrice = 0m,
                MRP = 0m,
                UnitName = "kg"
            };
        }
    }
}
