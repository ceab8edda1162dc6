/*
 * Provides the device signing key behind IDeviceKey. CngDeviceKey opens an existing P-256 key by
 * name, looking in the TPM provider first and the software key store second, or creates one in
 * that same order. Construction exports the public blob once and turns it into the
 * SubjectPublicKeyInfo through Crypto.SpkiP256. Sign uses the private key inside the CNG provider
 * that holds it.
 */
using System;
using System.Security.Cryptography;

namespace Eltanix {
    /// <summary>Geräteschlüssel P-256. Bevorzugt im TPM (Microsoft Platform Crypto
    /// Provider), sonst im Software-Schlüsselspeicher von CNG. Der private Teil
    /// ist nicht exportierbar (ExportPolicy None).</summary>
    public interface IDeviceKey {
        byte[] Spki { get; }                      // 91 Byte SubjectPublicKeyInfo
        byte[] Sign(byte[] data);                 // P-256/SHA-256, roh r||s
        string Protection { get; }
        void Delete();
    }

    public sealed class CngDeviceKey : IDeviceKey {
        public const string TpmProvider = "Microsoft Platform Crypto Provider";
        private readonly CngKey _key;
        public byte[] Spki { get; }
        /// <summary>Für Diagnose/Kopplungshinweis: echter TPM-Schlüssel oder Software?</summary>
        public string Protection { get; }
        public bool HardwareBacked { get; }

        private CngDeviceKey(CngKey key, bool tpm) {
            _key = key; HardwareBacked = tpm;
            Protection = tpm ? "TPM (Hardware)" : "Software (Windows-Schlüsselspeicher, DPAPI)";
            // ECC-Public-Blob: Magic(4) | Länge(4) | X(32) | Y(32)
            var blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
            // Offset 4 holds the coordinate size in bytes. Any value other than 32 is rejected
            // before the SPKI is built, since the layout below assumes P-256.
            int len = BitConverter.ToInt32(blob, 4);
            if (len != 32) throw new CryptographicException("Unerwartete Schlüssellänge");
            var x = new byte[32]; var y = new byte[32];
            Buffer.BlockCopy(blob, 8, x, 0, 32);
            Buffer.BlockCopy(blob, 8 + 32, y, 0, 32);
            Spki = Crypto.SpkiP256(x, y);
        }

        /// <summary>Öffnet den Schlüssel <paramref name="name"/> aus dem TPM oder, falls dort
        /// keiner ist, aus dem Software-Schlüsselspeicher. Fehlt er in beiden und ist
        /// <paramref name="create"/> gesetzt, wird er zuerst im TPM, sonst in Software
        /// angelegt; andernfalls null.</summary>
        public static CngDeviceKey OpenOrCreate(string name, bool create) {
            // A TPM key with this name wins over a software key with the same name. HardwareBacked
            // reflects the provider the key was actually found or created in.
            var tpm = new CngProvider(TpmProvider);
            if (Exists(name, tpm))
                return new CngDeviceKey(CngKey.Open(name, tpm), true);
            if (Exists(name, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                return new CngDeviceKey(CngKey.Open(name, CngProvider.MicrosoftSoftwareKeyStorageProvider), false);
            if (!create) return null;
            // Creation tries the TPM first. Any CryptographicException there falls back to the
            // software provider with the same non-exportable, signing-only settings.
            try {
                var p = new CngKeyCreationParameters {
                    Provider = tpm,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing
                };
                return new CngDeviceKey(CngKey.Create(CngAlgorithm.ECDsaP256, name, p), true);
            } catch (CryptographicException) {
                var p = new CngKeyCreationParameters {
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing
                };
                return new CngDeviceKey(CngKey.Create(CngAlgorithm.ECDsaP256, name, p), false);
            }
        }

        // Ein nicht verfügbarer Provider (z. B. kein TPM) gilt als "Schlüssel nicht vorhanden".
        private static bool Exists(string name, CngProvider p) {
            try { return CngKey.Exists(name, p); } catch (CryptographicException) { return false; }
        }

        public byte[] Sign(byte[] data) {
            // Hashes data with SHA-256 and signs through a fresh ECDsaCng over the stored key. The
            // result is the fixed-size r||s form that the signature header encodes with B64u.
            using (var ecdsa = new ECDsaCng(_key))
                return ecdsa.SignData(data, HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// Removes the key from its provider. A CryptographicException during deletion is ignored,
        /// so this call does not throw for it.
        /// </summary>
        public void Delete() { try { _key.Delete(); } catch (CryptographicException) { } }
    }
}
