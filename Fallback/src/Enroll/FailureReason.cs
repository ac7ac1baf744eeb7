namespace Fallback.Enroll
{
    enum FailureReason
    {
        /// <summary>
        /// Numbers are explicit and are the SCEP failInfo codes; keep them when adding members.
        /// </summary>
        BadAlg = 0,
        BadMessageCheck = 1,
        BadRequest = 2,
        BadTime = 3,
        BadCertId = 4
    }
}
