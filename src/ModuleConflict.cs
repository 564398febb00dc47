/// <summary>
/// The conflict carried by a ServiceMessage (JSON "conflict"); no caller reads a member of it.
/// </summary>
internal sealed class ModuleConflict
{
}
