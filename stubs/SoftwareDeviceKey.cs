/*
 * Stand-in for the CNG device key (src/Key.cs, CngDeviceKey) where CNG is missing: Mono throws
 * NotImplemented for CngKey. A software P-256 key whose private scalar is kept in a file in the
 * data folder; it signs SHA-256 digests as raw r||s through the BouncyCastle.Cryptography package,
 * with deterministic nonces (RFC 6979). It offers no hardware protection.
 */
using System;
using System.IO;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Eltanix {
    public sealed class SoftwareDeviceKey : IDeviceKey {
        private static readonly ECDomainParameters Curve;
        static SoftwareDeviceKey() {
            var c = SecNamedCurves.GetByName("secp256r1");
            Curve = new ECDomainParameters(c.Curve, c.G, c.N, c.H);
        }

        private readonly string _path;
        private readonly ECPrivateKeyParameters _key;
        public byte[] Spki { get; }
        public string Protection => "Software (Datei im Datenordner)";

        private SoftwareDeviceKey(string path, BigInteger d) {
            _path = path;
            _key = new ECPrivateKeyParameters(d, Curve);
            var q = Curve.G.Multiply(d).Normalize();
            Spki = Crypto.SpkiP256(q.AffineXCoord.GetEncoded(), q.AffineYCoord.GetEncoded());
        }

        /// <summary>Opens the key kept in <paramref name="path"/>; when there is none, creates one
        /// if <paramref name="create"/> is set, otherwise returns null.</summary>
        public static SoftwareDeviceKey OpenOrCreate(string path, bool create) {
            if (File.Exists(path)) return new SoftwareDeviceKey(path, new BigInteger(File.ReadAllText(path).Trim(), 16));
            if (!create) return null;
            var rnd = new SecureRandom();
            BigInteger d;
            do d = new BigInteger(256, rnd); while (d.SignValue == 0 || d.CompareTo(Curve.N) >= 0);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, d.ToString(16));
            return new SoftwareDeviceKey(path, d);
        }

        public byte[] Sign(byte[] data) {
            var digest = new Sha256Digest();
            var h = new byte[32];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(h, 0);
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, _key);
            var rs = signer.GenerateSignature(h);
            var sig = new byte[64];
            rs[0].ToByteArrayUnsigned().CopyTo(sig, 32 - rs[0].ToByteArrayUnsigned().Length);
            rs[1].ToByteArrayUnsigned().CopyTo(sig, 64 - rs[1].ToByteArrayUnsigned().Length);
            return sig;
        }

        public void Delete() { try { File.Delete(_path); } catch (IOException) { } }
    }
}
