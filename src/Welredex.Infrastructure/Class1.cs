/*
 * Declares an empty class whose constructor does nothing.
 */
namespace Welredex.Infrastructure;

public class Class1
{
    public Class1()
    {
    }
}
