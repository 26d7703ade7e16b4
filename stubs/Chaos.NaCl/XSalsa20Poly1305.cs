// Stand-in for the Chaos.NaCl package, which no registry here serves. It holds only the two
// calls MilelixAppConfig makes and hands the cipher itself to the served package NaCl.Net.
// The sealed box is the NaCl secretbox layout: the 16-byte Poly1305 tag, then the ciphertext.
using System;

namespace Chaos.NaCl
{
    public static class XSalsa20Poly1305
    {
        public static byte[] Encrypt(byte[] message, byte[] key, byte[] nonce)
        {
            if (message == null) throw new ArgumentNullException("message");
            using (global::NaCl.XSalsa20Poly1305 box = new global::NaCl.XSalsa20Poly1305(key))
            {
                byte[] sealedBox = new byte[message.Length + global::NaCl.XSalsa20Poly1305.TagLength];
                box.Encrypt(sealedBox, message, nonce);
                return sealedBox;
            }
        }

        /// <summary>The opened message, or null when the box is too short or its tag does not verify.</summary>
        public static byte[] TryDecrypt(byte[] sealedBox, byte[] key, byte[] nonce)
        {
            if (sealedBox == null || sealedBox.Length < global::NaCl.XSalsa20Poly1305.TagLength) return null;
            using (global::NaCl.XSalsa20Poly1305 box = new global::NaCl.XSalsa20Poly1305(key))
            {
                byte[] message = new byte[sealedBox.Length - global::NaCl.XSalsa20Poly1305.TagLength];
                return box.TryDecrypt(message, sealedBox, nonce) ? message : null;
            }
        }
    }
}
