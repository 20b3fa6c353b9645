// Stand-in for VLF, the framework assembly of the program that starts Program: it holds only the
// plug-in base types that Program looks for.
namespace VLF
{
    public class Filter
    {
    }

    public class RelationshipHandler
    {
    }
}

namespace VLF.InternalTypes
{
    public interface ICommandHandlerBase
    {
    }
}
