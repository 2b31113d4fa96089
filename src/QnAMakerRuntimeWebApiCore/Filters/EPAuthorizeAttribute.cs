namespace QnAMakerRuntimeWebApiCore.Filters
{
    using System;

    /// <summary>
    /// Marks controllers and actions whose requests must carry a valid endpoint key.
    /// </summary>
    /// <seealso cref="System.Attribute" />
    public class EPAuthorizeAttribute : Attribute
    {
    }
}
