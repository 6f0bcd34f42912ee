/*
 * Declares an empty class that has no members or behaviour.
 */
namespace TALK
{
    public class Employee
    {
    }
}
