/*
 * Supplies the shared signing key, issuer and audience that token creation and Startup's JWT
 * validation must both use to agree.
 */
using System.Text;

namespace HollywoodQuizServer.Libs
{
    public class AuthConfig
    {
        public static byte[] SigningKey { get { return Encoding.ASCII.GetBytes("REPLACE_WITH_A_LONG_RANDOM_SIGNING_KEY_OF_AT_LEAST_64_CHARACTERS_"); } }
        public static string Issuer { get { return "HollywoodQuizServer"; } }
        public static string Audience { get { return "HollywoodQuizAudiance"; } }
    }
}
