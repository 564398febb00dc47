/// <summary>
/// One cell of a DataTable grid. Each setter fills its own slot; the slots are public properties so
/// the grid serializes to JSON.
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

    public void SetRowIndex(int index)
    {
        this.RowIndex = index;
    }

    public void SetValue(object value)
    {
        this.Value = value;
    }

    public void SetFormula(string formula)
    {
        this.Formula = formula;
    }

    public void SetRowNumber(double? number)
    {
        this.RowNumber = number;
    }

    public void SetRowFlag(bool flag)
    {
        this.RowFlag = flag;
    }

    public void SetColumnIndex(int index)
    {
        this.ColumnIndex = index;
    }

    public void SetColumnText(string text)
    {
        this.ColumnText = text;
    }

    public void SetFormatName(string name)
    {
        this.FormatName = name;
    }

    public void SetCommentText(string text)
    {
        this.CommentText = text;
    }

    public void SetNoteText(string text)
    {
        this.NoteText = text;
    }
}
