using System;
using System.Collections.Generic;

namespace FastOCR.DocumentExport;

// One recognized line of text: Rtl marks right-to-left lines
public sealed record RecordLine(int Id, bool Rtl, IReadOnlyList<RecordWord> Words);

// One table cell: R/Rs and C/Cs are the row/col position and spans
public sealed record TableCellRecord(int R, int C, int Rs, int Cs, IReadOnlyList<int> Words);

// A table: Box plus Rows/Cols, the column Widths, and the Cells grid
public sealed record TableRecord(
    double[] Box, int Rows, int Cols, IReadOnlyList<int> Widths, IReadOnlyList<TableCellRecord> Cells);

// An embedded figure: Box plus the Asset and its pixel dimensions
public sealed record FigureRecord(int Id, double[] Box, string Asset, int PixelWidth, int PixelHeight);

/// <summary>
/// Thrown for a page record that fails validation; the message always starts with "invalid page
/// record: " followed by the given reason.
/// </summary>
public sealed class PageRecordException : Exception
{
    /// <summary>
    /// The reason is appended as passed, so it should read as a short clause after that prefix.
    /// </summary>
    public PageRecordException(string reason) : base("invalid page record: " + reason) {}
}
