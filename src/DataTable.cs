using System.Collections.Generic;

/// <summary>
/// A sheet grid as ComObjectCache reads it: the sheet's name and number, the shown row and column
/// counts, and the cells row by row. Not System.Data's DataTable.
/// </summary>
internal sealed class DataTable
{
    public string SheetName { get; set; }

    public int SheetIndex { get; set; }

    public int RowCount { get; set; }

    public int ColumnCount { get; set; }

    public List<List<Cell>> Cells { get; } = new List<List<Cell>>();

    public void SetSheetName(string name)
    {
        this.SheetName = name;
    }

    public void SetSheetIndex(int index)
    {
        this.SheetIndex = index;
    }

    public void SetRowCount(int count)
    {
        this.RowCount = count;
    }

    public void SetColumnCount(int count)
    {
        this.ColumnCount = count;
    }

    public List<List<Cell>> GetCells()
    {
        return this.Cells;
    }
}
