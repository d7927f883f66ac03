namespace TeldaRex.App.Services;

/// <summary>The two model slots a device can host — one per task.</summary>
public sealed record OnDeviceModels(IOnDeviceModel Statement, IOnDeviceModel Categorisation);
