namespace FastOCR.Settings;

/// <summary>The visible "System / Light / Dark" choice.</summary>
public enum AppearanceSetting { System, Light, Dark }
