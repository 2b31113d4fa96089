namespace Microsoft.QnAMakerRuntimeWebApi.Data
{
    /// <summary>
    /// Addresses of the runtime's data files, set at startup from RuntimeDataEndpoint.
    /// </summary>
    public static class DataConstants
    {
        public static string RankerDataEndPoint { get; set; }

        public static string StaticDataEndPoint { get; set; }

        public static string SynonymMapEndPoint { get; set; }
    }
}
