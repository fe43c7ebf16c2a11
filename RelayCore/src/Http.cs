namespace RelayCore
{
    /// <summary>
    /// Pure HTTP decisions shared by both lanes.
    /// </summary>
    public static class Http
    {
        /// <summary>
        /// Status 200 through 299 counts as success: creation answers 201,
        /// acceptance 202, and naming only 200 would mark a request that went
        /// through as failed.
        /// </summary>
        public static bool IsSuccess(int status)
        {
            // The upper bound is exclusive, so 299 counts as success and 300 does not.
            return status >= 200 && status < 300;
        }
    }
}
