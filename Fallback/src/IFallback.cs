/*
 * Declares one asynchronous operation that initializes fallback for a user's UPN.
 */
using System.Threading.Tasks;

namespace Fallback
{
    public interface IFallback
    {
        Task InitFallbackForUserAsync(string upn);
    }
}
