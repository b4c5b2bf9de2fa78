// Stand-in for the library's string table, which the files in src/ name by number and do not
// hold. It decodes nothing: s(int) gives back the number itself as the text, so the messages of
// the exceptions that ask for it read as that number.
namespace ScreenTransfer.Language
{
    public class LanguageHelper
    {
        public static string s(int id)
        {
            return id.ToString();
        }
    }
}
