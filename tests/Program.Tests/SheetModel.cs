using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using OfficeStandIn;

/// <summary>A sheet of cells on the stand-in; ranges are built over its cells by address.</summary>
internal sealed class SheetModel
{
    /// <summary>
    /// Each id is turned into a property key by Z; the cell and range objects are keyed by these
    /// ids.
    /// </summary>
    const int Rows = 720600181, Columns = 720600142, Count = 720600124, Cells = 720600156, Value = 720600144,
        Name = 720587885, Index = 720587468, RangeAt = 720599541, Address = 720591688, Row = 720597080,
        Column = 720597074, MergeCells = 720597751, MergeArea = 720597719, Parent = 720598143;

    static string Z(int id) => RuntimeProbe.zc(id);

    /// <summary>
    /// Sets the value under the key Z gives for id and under the plain name. Readers using either
    /// key then see the same value, and Put rewrites both.
    /// </summary>
    static OfficeObject Both(OfficeObject o, int id, string plain, object value) => o.With(Z(id), value).With(plain, value);

    /// <summary>
    /// Cells are cached by (row, column), so every lookup returns the same object. Put and Merge
    /// rely on this to change the very cells that ranges hand out.
    /// </summary>
    readonly Dictionary<(int, int), OfficeObject> cells = new Dictionary<(int, int), OfficeObject>();
    public readonly OfficeObject Sheet;

    public SheetModel(string name, int index)
    {
        // Indexed by an address string such as "A1" or "$A$1:$B$2".
        OfficeObject byAddress = new OfficeObject().WithIndexer(i => Range((string)i[0]));
        // Indexed by 1-based (row, column).
        OfficeObject byPosition = new OfficeObject().WithIndexer(i => Cell((int)i[0], (int)i[1]));
        Sheet = Both(new OfficeObject(), Name, "Name", name).With(Z(Index), index).With(Z(RangeAt), byAddress).With("Range", byAddress)
            .With(Z(Cells), byPosition);
    }

    /// <summary>
    /// Created on first use with a null Value, MergeCells false and an absolute address, for
    /// example (2, 3) gives "$C$2".
    /// </summary>
    public OfficeObject Cell(int r, int c)
    {
        if (!cells.TryGetValue((r, c), out OfficeObject cell))
        {
            cell = Both(new OfficeObject(), Value, "Value", null).With(Z(Row), r).With(Z(Column), c)
                .With(Z(Address), A1(r, c)).With(Z(MergeCells), false);
            cells[(r, c)] = cell;
        }
        return cell;
    }

    public void Put(int r, int c, object value) => Both(Cell(r, c), Value, "Value", value);

    /// <summary>
    /// Bounds are 1-based and inclusive. For example (2, 1, 3, 2) gives 2 rows, 2 columns, a count
    /// of 4 and the address "$A$2:$B$3". A single cell gives "$A$2" with no colon.
    /// </summary>
    public OfficeObject Range(int r1, int c1, int r2, int c2)
    {
        int rows = r2 - r1 + 1, columns = c2 - c1 + 1;
        string address = A1(r1, c1) + (rows * columns > 1 ? ":" + A1(r2, c2) : "");
        OfficeObject rowSet = Both(new OfficeObject(), Count, "Count", rows);
        OfficeObject columnSet = Both(new OfficeObject(), Count, "Count", columns);
        // The indexer is 1-based relative to the top-left corner: (1, 1) is (r1, c1).
        OfficeObject cellSet = Both(new OfficeObject(), Count, "Count", rows * columns)
            .WithIndexer(i => Cell(r1 + (int)i[0] - 1, c1 + (int)i[1] - 1));
        OfficeObject range = new OfficeObject().With(Z(Row), r1).With(Z(Column), c1).With(Z(Count), rows * columns);
        Both(range, Address, "Address", address);
        Both(range, Rows, "Rows", rowSet);
        Both(range, Columns, "Columns", columnSet);
        return Both(range, Cells, "Cells", cellSet).With(Z(Parent), Sheet);
    }

    public OfficeObject Range(string address)
    {
        // Dollar signs are removed so absolute and relative forms parse alike. Only upper-case
        // letters match, and a string that does not match leaves the groups empty, so int.Parse
        // throws.
        Match m = Regex.Match(address.Replace("$", ""), @"^([A-Z]+)(\d+)(?::([A-Z]+)(\d+))?$");
        int c1 = Letters(m.Groups[1].Value), r1 = int.Parse(m.Groups[2].Value);
        // The second corner's column is in group 3 and its row in group 4, so the arguments are
        // swapped into (row, column) order here.
        return m.Groups[3].Success ? Range(r1, c1, int.Parse(m.Groups[4].Value), Letters(m.Groups[3].Value)) : Range(r1, c1, r1, c1);
    }

    public void Merge(int r1, int c1, int r2, int c2)
    {
        // Built once, so every cell of the block points to the same area object.
        OfficeObject area = Range(r1, c1, r2, c2);
        for (int r = r1; r <= r2; r++)
            for (int c = c1; c <= c2; c++)
                Cell(r, c).With(Z(MergeCells), true).With(Z(MergeArea), area);
    }

    /// <summary>
    /// Base 26 with no zero digit: "A" is 1, "Z" is 26, "AA" is 27 and "AB" is 28.
    /// </summary>
    static int Letters(string text) => text.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

    static string A1(int r, int c)
    {
        string letters = "";
        // This is the inverse of Letters. For c = 28: (27 % 26) gives 'B', then c = 27 / 26 = 1
        // gives 'A', so the result is "AB". A column of zero or less yields no letters.
        for (; c > 0; c = (c - 1) / 26) letters = (char)('A' + (c - 1) % 26) + letters;
        return "$" + letters + "$" + r;
    }
}
