// Stand-in for the options of the workflow library (Jalrinix.AbpFlowable). The callers only resolve them; the
// stand-in client needs no settings, so it has no members.
namespace Jalrinix.SparePart.AbpFlowable
{
    public class AbpFlowableOptions
    {
    }
}
