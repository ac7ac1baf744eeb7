namespace Fallback.Enroll
{
    enum FailureReason
    {
        /// <summary>
        /// Numbers are explicit and out of declaration order; keep them when adding members.
        /// </summary>
        BadAlg = 9,
        BadMessageCheck = 1,
        BadRequest = 2,
        BadTime = 3,
        BadCertId = 4
    }
}
