// Stand-in for Jotunn, the Valheim modding library: CustomLocalization.TryTranslate, which gives a word that it holds no translation for as it was given.
namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        public string TryTranslate(string word) { return word; }
    }
}
