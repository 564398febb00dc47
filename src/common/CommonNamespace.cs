// The namespace soldador.common, which VbaModuleManager.10.cs imports; none of its code uses a
// type from it, so it holds none.
namespace soldador.common
{
}
