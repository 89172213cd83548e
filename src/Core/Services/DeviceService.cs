using System.Text.Json;
using JalroRex.Core.Models;

namespace JalroRex.Core.Services;

/// <summary>
/// Keeps the saved device library as devices.json in the app data folder. Every change is written
/// at once, so a new service on the same folder reads it back.
/// </summary>
public sealed class DeviceService
{
    private readonly string _filePath;
    private DeviceDatabase _database = new();

    public DeviceService(string appDataDir)
    {
        _filePath = Path.Combine(appDataDir, "devices.json");
    }

    /// <summary>
    /// Reads the library, or writes an empty one on first run. A corrupt or unreadable file falls
    /// back to an empty library without overwriting it; the file is only replaced on the next change.
    /// </summary>
    public void Initialize()
    {
        if (!File.Exists(_filePath))
        {
            _database = new DeviceDatabase();
            Save();
            return;
        }

        try
        {
            _database = JsonSerializer.Deserialize<DeviceDatabase>(File.ReadAllText(_filePath)) ?? new DeviceDatabase();
        }
        catch
        {
            _database = new DeviceDatabase();
        }
    }

    public List<SavedDevice> GetAll() => _database.Devices.ToList();

    /// <summary>
    /// Gives the device the next free Id, one above the highest in the library.
    /// </summary>
    public void Add(SavedDevice device)
    {
        device.Id = _database.Devices.Count == 0 ? 1 : _database.Devices.Max(d => d.Id) + 1;
        _database.Devices.Add(device);
        Save();
    }

    /// <summary>
    /// Replaces the stored device that has the same Id; an unknown Id changes nothing.
    /// </summary>
    public void Update(SavedDevice device)
    {
        var index = _database.Devices.FindIndex(d => d.Id == device.Id);
        if (index < 0) return;
        _database.Devices[index] = device;
        Save();
    }

    public void Delete(int id)
    {
        if (_database.Devices.RemoveAll(d => d.Id == id) > 0)
            Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

        var json = JsonSerializer.Serialize(_database, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(_filePath, json);
    }
}
