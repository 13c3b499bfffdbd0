namespace DorvaVia.Client.Services;

/// <summary>A drop target as the drop box shows it: a group peer under the key its requests name.</summary>
public sealed record FileDropHostPeer(string Key, string Name, string Id, bool Support);
