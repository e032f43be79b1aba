namespace BridaRia.App.ViewModels;

/// <summary>Lo que muestra la pantalla principal.</summary>
public enum ScreenState
{
    Idle,
    Searching,
    Result,
}
