namespace TeldaRex.App.Services;
