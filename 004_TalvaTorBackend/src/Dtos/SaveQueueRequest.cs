/*
 * Mutable request class for saving a queue; by default it is enabled, has an empty name, targets
 * "Dev" and has no items.
 */
using System.Text.Json;
namespace TalvaTor.Backend.Dtos;
public class SaveQueueRequest
{
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; } = true;

    public string AssetEnvironment { get; set; } = "Dev";

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<SaveQueueItemRequest> Items { get; set; } = new();
    public string? Description { get; set; }
}
