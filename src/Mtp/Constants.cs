/*
 * Declares a class that has only a parameterless constructor and no fields.
 */
namespace BelsaNex.Mtp
{
    public class Constants
    {
        public Constants()
        {
        }
    }
}
