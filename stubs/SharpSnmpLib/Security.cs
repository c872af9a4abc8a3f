// Stand-in for Lextm.SharpSnmpLib (see Data.cs): the user-based security model of SNMPv3
// (RFC 3414, RFC 7860): localised keys, HMAC authentication, DES-CBC and AES-128-CFB privacy.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Lextm.SharpSnmpLib.Security
{
    /// <summary>
    /// The users whose messages can be read; discovery reads only unencrypted Reports.
    /// </summary>
    public sealed class UserRegistry
    {
    }

    public sealed class SecurityParameters
    {
        public SecurityParameters(OctetString engineId, Integer32 engineBoots, Integer32 engineTime, OctetString userName,
            OctetString authenticationParameters, OctetString privacyParameters)
        {
            this.EngineId = engineId;
            this.EngineBoots = engineBoots;
            this.EngineTime = engineTime;
            this.UserName = userName;
            this.AuthenticationParameters = authenticationParameters;
            this.PrivacyParameters = privacyParameters;
        }

        /// <summary>
        /// These properties are internal in this stub, so only this assembly can read them; in
        /// SharpSnmpLib the properties of SecurityParameters are public.
        /// </summary>
        internal OctetString EngineId { get; }

        internal Integer32 EngineBoots { get; }

        internal Integer32 EngineTime { get; }

        internal OctetString UserName { get; }

        internal OctetString AuthenticationParameters { get; }

        internal OctetString PrivacyParameters { get; }
    }

    /// <summary>
    /// Authenticates a message with a MAC keyed by the user's password localised to the engine.
    /// </summary>
    public interface IAuthenticationProvider
    {
        /// <summary>
        /// Length of the MAC a message carries; 0 without authentication.
        /// </summary>
        int DigestLength { get; }

        /// <summary>
        /// The key of a password localised to an engine (RFC 3414, A.2).
        /// </summary>
        byte[] PasswordToKey(byte[] password, byte[] engineId);

        /// <summary>
        /// The MAC of a whole message whose authentication parameters are zeros.
        /// </summary>
        byte[] ComputeHash(byte[] message, byte[] engineId);
    }

    /// <summary>
    /// Encrypts and decrypts the scoped PDU of a message.
    /// </summary>
    public interface IPrivacyProvider
    {
        IAuthenticationProvider AuthenticationProvider { get; }

        /// <summary>
        /// The encrypted scoped PDU, and its privacy parameters in salt; null when it goes in clear.
        /// </summary>
        byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] salt);

        byte[] Decrypt(byte[] encrypted, SecurityParameters parameters);
    }

    internal static class UserSecurityModel
    {
        private static long saltCounter = DateTime.Now.Ticks;

        internal static byte[] PasswordToKey(Func<HashAlgorithm> create, byte[] password, byte[] engineId)
        {
            byte[] key;
            using (HashAlgorithm hash = create())
            {
                var block = new byte[64];
                int index = 0;
                for (int count = 0; count < 1048576; count += block.Length)
                {
                    for (int i = 0; i < block.Length; i++)
                    {
                        block[i] = password[index++ % password.Length];
                    }
                    hash.TransformBlock(block, 0, block.Length, null, 0);
                }
                hash.TransformFinalBlock(block, 0, 0);
                key = hash.Hash;
            }
            using (HashAlgorithm hash = create())
            {
                return hash.ComputeHash(key.Concat(engineId).Concat(key).ToArray());
            }
        }

        internal static byte[] Mac(HMAC hmac, byte[] message, int length)
        {
            using (hmac)
            {
                return hmac.ComputeHash(message).Take(length).ToArray();
            }
        }

        internal static byte[] NextSalt()
        {
            return BitConverter.GetBytes(Interlocked.Increment(ref saltCounter)).Reverse().ToArray();
        }

        internal static byte[] BigEndian(int value)
        {
            return BitConverter.GetBytes(value).Reverse().ToArray();
        }
    }

    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();

        private DefaultAuthenticationProvider()
        {
        }

        public int DigestLength => 0;

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            return new byte[0];
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            return new byte[0];
        }
    }

    public sealed class MD5AuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] password;

        public MD5AuthenticationProvider(OctetString phrase)
        {
            this.password = phrase.GetRaw();
        }

        public int DigestLength => 12;

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            return UserSecurityModel.PasswordToKey(MD5.Create, password, engineId);
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            return UserSecurityModel.Mac(new HMACMD5(this.PasswordToKey(this.password, engineId)), message, this.DigestLength);
        }
    }

    public sealed class SHA1AuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] password;

        public SHA1AuthenticationProvider(OctetString phrase)
        {
            this.password = phrase.GetRaw();
        }

        public int DigestLength => 12;

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            return UserSecurityModel.PasswordToKey(SHA1.Create, password, engineId);
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            return UserSecurityModel.Mac(new HMACSHA1(this.PasswordToKey(this.password, engineId)), message, this.DigestLength);
        }
    }

    public sealed class SHA256AuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] password;

        public SHA256AuthenticationProvider(OctetString phrase)
        {
            this.password = phrase.GetRaw();
        }

        public int DigestLength => 24;

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            return UserSecurityModel.PasswordToKey(SHA256.Create, password, engineId);
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            return UserSecurityModel.Mac(new HMACSHA256(this.PasswordToKey(this.password, engineId)), message, this.DigestLength);
        }
    }

    public sealed class SHA384AuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] password;

        public SHA384AuthenticationProvider(OctetString phrase)
        {
            this.password = phrase.GetRaw();
        }

        public int DigestLength => 32;

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            return UserSecurityModel.PasswordToKey(SHA384.Create, password, engineId);
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            return UserSecurityModel.Mac(new HMACSHA384(this.PasswordToKey(this.password, engineId)), message, this.DigestLength);
        }
    }

    public sealed class SHA512AuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] password;

        public SHA512AuthenticationProvider(OctetString phrase)
        {
            this.password = phrase.GetRaw();
        }

        public int DigestLength => 48;

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            return UserSecurityModel.PasswordToKey(SHA512.Create, password, engineId);
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            return UserSecurityModel.Mac(new HMACSHA512(this.PasswordToKey(this.password, engineId)), message, this.DigestLength);
        }
    }

    /// <summary>
    /// No privacy: the scoped PDU goes in clear.
    /// </summary>
    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public static readonly DefaultPrivacyProvider DefaultPair = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);

        public DefaultPrivacyProvider(IAuthenticationProvider auth)
        {
            this.AuthenticationProvider = auth;
        }

        public IAuthenticationProvider AuthenticationProvider { get; }

        public byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] salt)
        {
            salt = new byte[0];
            return null;
        }

        public byte[] Decrypt(byte[] encrypted, SecurityParameters parameters)
        {
            throw new ArgumentException("The message is encrypted and no privacy is set");
        }
    }

    /// <summary>
    /// DES-CBC privacy (RFC 3414, 8.1.1).
    /// </summary>
    public sealed class DESPrivacyProvider : IPrivacyProvider
    {
        private readonly byte[] password;

        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
            this.password = phrase.GetRaw();
            this.AuthenticationProvider = auth;
        }

        public IAuthenticationProvider AuthenticationProvider { get; }

        public byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] salt)
        {
            salt = UserSecurityModel.BigEndian(parameters.EngineBoots.ToInt32()).Concat(UserSecurityModel.NextSalt().Skip(4)).ToArray();
            byte[] padded = scopedPdu.Concat(new byte[(8 - scopedPdu.Length % 8) % 8]).ToArray();
            using (ICryptoTransform transform = this.Cipher(parameters, salt).CreateEncryptor())
            {
                return transform.TransformFinalBlock(padded, 0, padded.Length);
            }
        }

        public byte[] Decrypt(byte[] encrypted, SecurityParameters parameters)
        {
            using (ICryptoTransform transform = this.Cipher(parameters, parameters.PrivacyParameters.GetRaw()).CreateDecryptor())
            {
                return transform.TransformFinalBlock(encrypted, 0, encrypted.Length);
            }
        }

        private DES Cipher(SecurityParameters parameters, byte[] salt)
        {
            byte[] key = this.AuthenticationProvider.PasswordToKey(this.password, parameters.EngineId.GetRaw());
            DES des = DES.Create();
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.None;
            des.Key = key.Take(8).ToArray();
            des.IV = key.Skip(8).Take(8).Zip(salt, (a, b) => (byte)(a ^ b)).ToArray();
            return des;
        }
    }

    /// <summary>
    /// AES-128-CFB privacy (RFC 3826).
    /// </summary>
    public sealed class AESPrivacyProvider : IPrivacyProvider
    {
        private readonly byte[] password;

        public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
            this.password = phrase.GetRaw();
            this.AuthenticationProvider = auth;
        }

        public IAuthenticationProvider AuthenticationProvider { get; }

        public byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] salt)
        {
            salt = UserSecurityModel.NextSalt();
            return this.Cfb(scopedPdu, parameters, salt, true);
        }

        public byte[] Decrypt(byte[] encrypted, SecurityParameters parameters)
        {
            return this.Cfb(encrypted, parameters, parameters.PrivacyParameters.GetRaw(), false);
        }

        private byte[] Cfb(byte[] data, SecurityParameters parameters, byte[] salt, bool encrypt)
        {
            byte[] feedback = UserSecurityModel.BigEndian(parameters.EngineBoots.ToInt32())
                .Concat(UserSecurityModel.BigEndian(parameters.EngineTime.ToInt32())).Concat(salt).ToArray();
            var output = new byte[data.Length];
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = this.AuthenticationProvider.PasswordToKey(this.password, parameters.EngineId.GetRaw()).Take(16).ToArray();
                using (ICryptoTransform transform = aes.CreateEncryptor())
                {
                    var keyStream = new byte[16];
                    for (int offset = 0; offset < data.Length; offset += 16)
                    {
                        transform.TransformBlock(feedback, 0, 16, keyStream, 0);
                        int count = Math.Min(16, data.Length - offset);
                        for (int i = 0; i < count; i++)
                        {
                            output[offset + i] = (byte)(data[offset + i] ^ keyStream[i]);
                        }
                        feedback = (encrypt ? output : data).Skip(offset).Take(16).ToArray();
                    }
                }
            }
            return output;
        }
    }
}
