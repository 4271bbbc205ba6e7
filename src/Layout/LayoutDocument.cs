namespace FastOCR.Layout;

/// <param name="LineMap">global line index -> (element index, line index within element)</param>
public sealed record PageInput(byte[] Json, IReadOnlyList<LayoutLineRef> LineMap);

public sealed record LayoutDocument(byte[] Json, IReadOnlyList<int> Indexes, IReadOnlyList<PageInput> Pages);
