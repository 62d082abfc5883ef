/*
 * Declares the internal class CommandInterface, which has no members.
 */
using BelsaNex.Common;
using BelsaNex.Mtp;
namespace BelsaNex.Common
{
    class CommandInterface
    {
    }
}
