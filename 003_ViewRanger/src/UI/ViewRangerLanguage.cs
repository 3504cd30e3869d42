/*
 * The interface languages the add-in offers.
 */
namespace ViewRanger.UI
{
    /// <summary>
    /// Twelve interface languages, named in capitals; by declaration order they take the values
    /// zero to eleven.
    /// </summary>
    public enum ViewRangerLanguage
    {
        ENGLISH,
        HUNGARIAN,
        UKRAINIAN,
        RUSSIAN,
        FRENCH,
        SPANISH,
        GERMAN,
        CHINESE_MANDARIN,
        CHINESE_TRADITIONAL,
        ITALIAN,
        BELARUSIAN,
        JAPANESE
    }
}
