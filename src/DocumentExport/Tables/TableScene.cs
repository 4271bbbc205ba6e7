namespace FastOCR.DocumentExport.Tables;

// The rule-less path: a table with drawn rules announces itself; one without
// must be carried by the words' own geometry.
// TableScene holds a page's words by id with their centres, and optionally
// the subset of words that lies inside one table.
internal sealed class TableScene
{
    public TableScene(IReadOnlyList<TableUnit> units)
    {
        Units = units;
        Centres = [];
        ById = [];
        foreach (var unit in units)
        {
            // A later unit with a repeated id overwrites the earlier one in both maps, while Units
            // keeps both.
            Centres[unit.Id] = (unit.Centre(0), unit.Centre(1));
            ById[unit.Id] = unit;
        }
    }

    private TableScene(TableScene source, List<TableUnit> inside)
    {
        // The copy shares the source's maps and word list instead of rebuilding them; only Inside
        // differs.
        Units = source.Units;
        Centres = source.Centres;
        ById = source.ById;
        Inside = inside;
    }

    public IReadOnlyList<TableUnit> Units { get; }
    public Dictionary<int, (double X, double Y)> Centres { get; }
    public Dictionary<int, TableUnit> ById { get; }
    public List<TableUnit> Inside { get; } = [];

    // A copy restricted to the words whose centre lies in a table's bbox
    // (attachment mends consume their own table's text, and downstream
    // emission must draw each word exactly once).
    public TableScene Within(GridTable table)
    {
        var (x0, y0, x1, y1) = (table.Bbox[0], table.Bbox[1], table.Bbox[2], table.Bbox[3]);
        return new TableScene(this, [.. Units.Where(u =>
        {
            var (cx, cy) = Centres[u.Id];
            // The bounds are half-open, so a centre exactly on the right or bottom edge falls
            // outside and a word on a shared edge joins only one table.
            return x0 <= cx && cx < x1 && y0 <= cy && cy < y1;
        })]);
    }
}
