namespace GUI.Models;

/// <summary>
/// The loaded firmware relative to the module: none, newer, older or the same date.
/// </summary>
public enum FirmwareState
{
    NO, NEW, OLD, SAME
}
