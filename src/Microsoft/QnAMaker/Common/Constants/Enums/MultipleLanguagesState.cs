namespace Microsoft.QnAMaker.Common.Constants.Enums
{
    /// <summary>
    /// Whether knowledge bases of one service may have different languages; None means not given.
    /// </summary>
    public enum MultipleLanguagesState
    {
        None,
        Disabled,
        SimilarAlterationsOff,
        SimilarKbLanguages,
    }
}
