/*
 * Declares an internal class with nothing but an empty constructor.
 */
namespace DalraDor.Utility
{
    internal class ColorLevel
    {
        public ColorLevel()
        {
        }
    }
}
