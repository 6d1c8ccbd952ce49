/*
 * Declares an empty class in the utilities namespace.
 */
namespace MelvaRex.Utils
{
    public class JavaEnum
    {
    }
}
