namespace MMLibW
{
    /// <summary>
    /// The part of every service request and reply that tells how the call went.
    /// </summary>
    public class WebServiceCommonModel
    {
        public string Message { get; set; } = "";
        public bool ExceptionInd { get; set; } = false;
        public bool CallSuccessInd { get; set; } = false;
    }
}
