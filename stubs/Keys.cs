// Stand-in for the key types of the commercial SSH layer (key formats, key pairs, SSH big
// integers, public key decoding) that PuttyPrivateKeyParser and SecshPublicKeyFormat use.
// Numbers are held in .NET's System.Numerics.BigInteger.
using System;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;

namespace EnterpriseDT.Net.Ftp.Ssh
{
    public class SFTPException : Exception
    {
        public SFTPException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Base of the private key file readers.</summary>
    public abstract class KeyFormatBase
    {
    }

    /// <summary>Reader of a public key file format.</summary>
    public interface IPublicKeyFormat
    {
        bool CanHandle(byte[] serializedKey);

        /// <summary>The SSH public key blob held in the file.</summary>
        byte[] ParseKey(byte[] serializedKey);
    }

    /// <summary>An ECDSA public key: Q is the encoded point (0x04 | X | Y).</summary>
    public record EcPublicKey(byte[] Q);

    public class PublicKeyFactory
    {
        /// <summary>Decodes an ecdsa-sha2-* public key blob.</summary>
        public EcPublicKey DecodePublicKey(byte[] blob, string comment)
        {
            var reader = new SSH2DataReader(blob);
            string type = System.Text.Encoding.ASCII.GetString(reader.ReadString());
            AlgorithmLookup.FromName(type);
            reader.ReadString();
            return new EcPublicKey(reader.ReadString());
        }
    }
}

namespace EnterpriseDT.Net.Ssh.Routrek.PKI
{
    /// <summary>An SSH mpint: a big-endian two's complement number.</summary>
    public class BigInteger
    {
        public BigInteger(byte[] mpint)
        {
            Value = new System.Numerics.BigInteger(mpint, false, true);
        }

        public System.Numerics.BigInteger Value { get; }
    }

    public enum PublicKeyAlgorithm
    {
        ECDSA_SHA2_NISTP256,
        ECDSA_SHA2_NISTP384,
        ECDSA_SHA2_NISTP521,
    }

    public static class AlgorithmLookup
    {
        public static PublicKeyAlgorithm FromName(string name)
        {
            switch (name)
            {
                case "ecdsa-sha2-nistp256": return PublicKeyAlgorithm.ECDSA_SHA2_NISTP256;
                case "ecdsa-sha2-nistp384": return PublicKeyAlgorithm.ECDSA_SHA2_NISTP384;
                case "ecdsa-sha2-nistp521": return PublicKeyAlgorithm.ECDSA_SHA2_NISTP521;
                default: throw new EnterpriseDT.Net.Ftp.Ssh.SFTPException("Unknown algorithm: " + name);
            }
        }

        /// <summary>The curve name that SSH uses, e.g. "nistp256".</summary>
        public static string CurveName(this PublicKeyAlgorithm algorithm)
        {
            return algorithm.ToString().Substring("ECDSA_SHA2_".Length).ToLowerInvariant();
        }
    }

    public abstract record KeyPair;

    /// <summary>RSA key pair; U is the inverse of P modulo Q.</summary>
    public record RSAKeyPair(BigInteger E, BigInteger D, BigInteger N, BigInteger U, BigInteger P, BigInteger Q) : KeyPair;

    public record DSAKeyPair(BigInteger P, BigInteger G, BigInteger Q, BigInteger Y, BigInteger X) : KeyPair;

    public record ECDSAKeyPair(byte[] Q, PublicKeyAlgorithm Algorithm, EnterpriseDT.BouncyCastle.Math.BigInteger D) : KeyPair;
}

namespace EnterpriseDT.BouncyCastle.Math
{
    /// <summary>A number read from big-endian two's complement bytes.</summary>
    public class BigInteger
    {
        private readonly System.Numerics.BigInteger value;

        public BigInteger(byte[] bytes)
        {
            value = new System.Numerics.BigInteger(bytes, false, true);
        }

        public byte[] ToByteArrayUnsigned()
        {
            return value.ToByteArray(true, true);
        }
    }
}
