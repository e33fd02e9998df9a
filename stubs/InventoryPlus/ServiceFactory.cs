// Stand-in for the InventoryPlus host: its inventory service, read from items.json beside the exe.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace InventoryPlus.Service
{
    /// <summary>
    /// An item of the host's inventory.
    /// </summary>
    public class Item
    {
        public long Id { get; set; }
        public string name { get; set; }
        public string code { get; set; }
        public string barcode { get; set; }
        public string alias { get; set; }
        public decimal rate { get; set; }
        public decimal mrp { get; set; }
    }

    /// <summary>
    /// The host's inventory.
    /// </summary>
    public class InventoryService
    {
        /// <summary>
        /// The items, loaded from items.json beside the exe when it is there.
        /// </summary>
        public List<Item> Items { get; } = new List<Item>();

        public InventoryService()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "items.json");
            if (File.Exists(file))
            {
                Items.AddRange(JsonConvert.DeserializeObject<List<Item>>(File.ReadAllText(file)) ?? new List<Item>());
            }
        }

        /// <summary>
        /// Returns every item of the inventory.
        /// </summary>
        public List<Item> GetAllItems(bool refresh)
        {
            return Items;
        }
    }

    /// <summary>
    /// Hands out the host's services.
    /// </summary>
    public static class ServiceFactory
    {
        public static InventoryService Inventory { get; } = new InventoryService();
    }
}
