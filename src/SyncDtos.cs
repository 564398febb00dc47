namespace soldador
{
    /// <summary>One conflicted file of a CONFLICT_DETECT message.</summary>
    internal sealed class ConflictEntry
    {
    }

    /// <summary>One selected range of a SELECTION_PROMPT_RESPONSE message.</summary>
    internal sealed class CellReference
    {
    }
}
