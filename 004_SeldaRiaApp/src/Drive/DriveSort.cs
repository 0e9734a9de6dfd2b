namespace SeldaRia.App.Drive;

/// <summary>
/// Orders a drive listing can be sorted by.
/// </summary>
public enum DriveSort { Name, Modified, Size, Type }
