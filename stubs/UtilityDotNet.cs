// Stand-in for the maker's UtilityDotNet library: ShellController creates a CWAHelper and calls
// none of its members, so both types stay empty.
namespace UtilityDotNet
{
    public interface ICWAHelper
    {
    }

    public class CWAHelper : ICWAHelper
    {
    }
}
