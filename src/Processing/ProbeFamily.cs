namespace FastOCR.Processing;

/// <summary>Script families the preinstalled-Latin detection probes.</summary>
public enum ProbeFamily { Latin, Cyrillic, Greek, Arabic, Chinese, Japanese, Korean }
