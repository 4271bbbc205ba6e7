namespace FastOCR.Layout;

/// <summary>Where one model stands.</summary>
public readonly record struct ModelStatus(ModelState State, double Fraction = 0);
