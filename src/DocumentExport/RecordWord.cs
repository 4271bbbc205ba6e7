namespace FastOCR.DocumentExport;

// A word box is [x0,y0,x1,y1] with a TOP-LEFT origin.
public sealed record RecordWord(int Id, string Text, double[] Box, bool Whole = false);
