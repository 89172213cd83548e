/*
 * A reusable device catalog. SavedDevice holds one device's material cost, markup and labor
 * values, and DeviceDatabase wraps a list of them as a single container object.
 */
using System.Collections.Generic;


namespace JalroRex.Core.Models
{
    /// <summary>
    /// Represents a saved device in the library.
    /// </summary>
    public class SavedDevice
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// A plain string, not the SystemCategory enum, so any text is accepted.
        /// </summary>
        public string Category { get; set; } = "Custom";
        public string Description { get; set; } = string.Empty;
        public decimal MaterialBaseCost { get; set; }
        public decimal MaterialMarkupPercent { get; set; }
        public string LaborTask { get; set; } = string.Empty;
        public decimal LaborHours { get; set; }
        public decimal LaborRate { get; set; }

        public SavedDevice() { }

        /// <summary>
        /// Id stays 0 and Description stays empty unless they are set afterwards.
        /// </summary>
        public SavedDevice(string name, string category, decimal materialBaseCost, decimal materialMarkupPercent, string laborTask, decimal laborHours, decimal laborRate)
        {
            Name = name;
            Category = category;
            MaterialBaseCost = materialBaseCost;
            MaterialMarkupPercent = materialMarkupPercent;
            LaborTask = laborTask;
            LaborHours = laborHours;
            LaborRate = laborRate;
        }

        /// <summary>
        /// Used wherever the device is shown as text; a device "Camera" in "CCTV" reads "Camera
        /// (CCTV)".
        /// </summary>
        public override string ToString() => $"{Name} ({Category})";
    }

    /// <summary>
    /// Database container for saved devices.
    /// </summary>
    public class DeviceDatabase
    {
        public List<SavedDevice> Devices { get; set; } = new();
    }
}
