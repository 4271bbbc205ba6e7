using System.Collections.Generic;

namespace FastOCR.DocumentExport.Tables;

/// The outcome of the acceptance checks, with the names of those that failed.
internal sealed record Verdict(bool Accepted, List<string> Failed);

/// A grid, and the checks it stood.
internal sealed record Candidate(GridTable Table, Verdict Verdict);
