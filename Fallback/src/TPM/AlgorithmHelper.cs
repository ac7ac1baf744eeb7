/*
 * Maps a hash name to its Tpm2Lib algorithm id. Only the four exact uppercase names match; any
 * other name, such as "sha256", gets TpmAlgId.Sha instead.
 */
using System.Collections.Generic;
using Tpm2Lib;

namespace Fallback.TPM
{
    internal class AlgorithmHelper
    {
        private static readonly IDictionary<string, TpmAlgId> AlgorithmMapping = new Dictionary<string, TpmAlgId>()
        {
            {"SHA1", TpmAlgId.Sha1},
            {"SHA256", TpmAlgId.Sha256},
            {"SHA384", TpmAlgId.Sha384},
            {"SHA512", TpmAlgId.Sha512}
        };

        internal static TpmAlgId GetTpmAlgorithm(string algorithmName)
        {
            if (AlgorithmMapping.ContainsKey(algorithmName))
            {
                return AlgorithmMapping[algorithmName];
            }

            return TpmAlgId.Sha;
        }
    }
}
