/*
 * Turns the password into a key bound to one engine and signs messages with it. PasswordToKey
 * hashes the password cycled over a fixed length, then hashes that digest wrapped around the
 * engine ID; ComputeHash uses the result as the HMAC key, deriving it again for each message.
 */
using System.Linq;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace WebInstaller.Model.SNMPv3
{
    /// <summary>
    /// SNMPv3 authentication with HMAC-SHA-224 (usmHMAC128SHA224AuthProtocol, RFC 7860): the
    /// password is localised to the engine as in RFC 3414 A.2 with SHA-224, and the MAC is the
    /// first 16 bytes of the HMAC of the whole message.
    /// </summary>
    public sealed class SHA224AuthenticationProvider : IAuthenticationProvider
    {
        /// <summary>
        /// Number of password bytes fed to the digest, the password repeated as often as needed to
        /// fill it.
        /// </summary>
        private const int PasswordExpansion = 1048576;

        private readonly byte[] _password;

        public SHA224AuthenticationProvider(OctetString phrase)
        {
            _password = phrase.GetRaw();
        }

        public int DigestLength => 16;

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            IDigest digest = new Sha224Digest();
            for (int index = 0; index < PasswordExpansion; index++)
            {
                // The password must be non-empty, since the index is taken modulo its length;
                // "abc" feeds a, b, c, a, b, c and so on.
                digest.Update(password[index % password.Length]);
            }
            byte[] key = Finish(digest);

            byte[] localised = key.Concat(engineId).Concat(key).ToArray();
            // DoFinal in Finish resets the digest, so the same instance hashes key, engine ID and
            // key from a clean state.
            digest.BlockUpdate(localised, 0, localised.Length);
            return Finish(digest);
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            var hmac = new HMac(new Sha224Digest());
            hmac.Init(new KeyParameter(PasswordToKey(_password, engineId)));
            hmac.BlockUpdate(message, 0, message.Length);
            // SHA-224 yields 28 bytes; only the first 16 are kept.
            return Finish(hmac).Take(DigestLength).ToArray();
        }

        private static byte[] Finish(IDigest digest)
        {
            var result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }

        private static byte[] Finish(IMac mac)
        {
            var result = new byte[mac.GetMacSize()];
            mac.DoFinal(result, 0);
            return result;
        }
    }
}
