/*
 * Lists the languages. Unspecified comes first, so it is the value that an unset Language field
 * holds.
 */
namespace Microsoft.QnAMaker.Common.Constants.Enums
{
    public enum Language
    {
        Unspecified,
        English,
        French,
        German,
        Italian,
        Spanish,
        Portuguese,
        Dutch,
        Chinese,
        Japanese,
        Korean,
        Russian,
        Arabic,
        Hindi,
    }
}
