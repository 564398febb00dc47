/// <summary>
/// One cell of a DataTable grid. The overloaded Row/Column/Format/Comment/Note calls each set their
/// own slot; the slots are public properties so the grid serializes to JSON.
/// </summary>
internal sealed class Cell
{
    /// <summary>Row index within the read range, 1-based.</summary>
    public int RowIndex { get; set; }

    /// <summary>Column index within the read range, 1-based.</summary>
    public int ColumnIndex { get; set; }

    public object Value { get; set; }

    public string Formula { get; set; }

    public string ColumnText { get; set; }

    public string FormatName { get; set; }

    public double? RowNumber { get; set; }

    public bool RowFlag { get; set; }

    public string CommentText { get; set; }

    public string NoteText { get; set; }

    public void Row(int index)
    {
        this.RowIndex = index;
    }

    public void Row(object value)
    {
        this.Value = value;
    }

    public void Row(string formula)
    {
        this.Formula = formula;
    }

    public void Row(double? number)
    {
        this.RowNumber = number;
    }

    public void Row(bool flag)
    {
        this.RowFlag = flag;
    }

    public void Column(int index)
    {
        this.ColumnIndex = index;
    }

    public void Column(string text)
    {
        this.ColumnText = text;
    }

    public void Format(string name)
    {
        this.FormatName = name;
    }

    public void Comment(string text)
    {
        this.CommentText = text;
    }

    public void Note(string text)
    {
        this.NoteText = text;
    }
}
