using Microsoft.QnAMaker.Common.Constants.Enums;

namespace Microsoft.QnAMaker.Common.Constants
{
    public static class LanguageConstants
    {
        /// <summary>
        /// Language of a knowledge base that names none.
        /// </summary>
        public const Language DefaultLanguage = Language.English;
    }
}
