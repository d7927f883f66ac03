namespace TeldaRex.App.Components.Shared;
