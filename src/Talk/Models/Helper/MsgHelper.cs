/*
 * Declares an empty static class that holds no members.
 */
namespace Talk.Models.Helper
{
    public static class MsgHelper
    {
    }
}
