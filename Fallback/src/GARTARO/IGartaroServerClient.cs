/*
 * Declares asynchronous server calls, each given a UPN and server URI, to request an OTP and to
 * save or fetch an STP.
 */
using System.Threading.Tasks;

namespace Fallback.GARTARO
{
    public interface IGartaroServerClient
    {
        Task<OtpRequestParameters> RequestOtp(string upn, string serverUri);

        Task<bool> SendTpmStp(string upn, string serverUri, SaveStpParameters parameters);

        Task<string> RequestOldStp(string upn, string serverUri, GetStpParameters parameters);
    }
}
