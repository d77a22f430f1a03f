/*
 * Holds a command name and an optional parameter array, which starts as null.
 */
namespace SnakeRPG
{
    public class Command
    {
        public string command = "";
        public string[] parameters = null;
    }
}
