/*
 * Hands the whole run to RunScripts.StartScripts.
 */
namespace PASystemDetails
{
    class Program
    {
        static void Main(string[] args)
        {
            new RunScripts().StartScripts();
        }
    }
}
