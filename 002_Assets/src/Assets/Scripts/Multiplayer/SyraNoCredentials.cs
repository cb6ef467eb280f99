/*
 * Keeps the session token across launches, one entry per API host. Save seals the token's UTF-8
 * bytes with Windows DPAPI and stores them as Base64 in PlayerPrefs, Load reverses those steps,
 * and Clear deletes the entry. The nested Dpapi class pins the managed buffers, calls crypt32,
 * then copies out and frees the native result. A DPAPI failure comes back as null, so Load yields
 * no token and Save stores nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// Where the session token lives between launches: DPAPI-sealed bytes stored in PlayerPrefs. DPAPI seals
    /// the value to the Windows account. The key is per host so one environment never sees another's session.
    /// </summary>
    public static class SyraNoCredentials
    {
        /// <summary>
        /// Each host gets its own PlayerPrefs key, formed by appending the host to this prefix.
        /// </summary>
        const string KeyPrefix = "syrano.v1.token.";

        public static string Load(string host)
        {
            var sealed64 = PlayerPrefs.GetString(KeyPrefix + host, string.Empty);
            // A missing key yields the empty default, which means not signed in.
            if (string.IsNullOrEmpty(sealed64)) return null;
            try
            {
                // If DPAPI cannot unseal the blob, for example under another Windows account,
                // Unprotect returns null and the stored value is kept.
                var clear = Dpapi.Unprotect(Convert.FromBase64String(sealed64));
                return clear == null ? null : Encoding.UTF8.GetString(clear);
            }
            catch (FormatException) // corrupt pref: forget it, re-pair
            {
                // Only a Base64 format error clears the stored value.
                Clear(host);
                return null;
            }
        }

        public static void Save(string host, string token)
        {
            var sealedBytes = Dpapi.Protect(Encoding.UTF8.GetBytes(token));
            // A sealing failure leaves any earlier stored value in place.
            if (sealedBytes == null) return; // persistence is best-effort
            PlayerPrefs.SetString(KeyPrefix + host, Convert.ToBase64String(sealedBytes));
            // Flushes to disk now instead of waiting for a clean quit.
            PlayerPrefs.Save();
        }

        public static void Clear(string host)
        {
            PlayerPrefs.DeleteKey(KeyPrefix + host);
            PlayerPrefs.Save();
        }

        static class Dpapi
        {
            /// <summary>
            /// Tells DPAPI never to show a prompt; it fails instead.
            /// </summary>
            const int UiForbidden = 0x1;

            // Entropy is not a secret (it ships in the binary); it keeps other CryptProtectData users on the
            // same account from unsealing this blob on a generic call.
            static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Eltedor.SyraNo.token.v1");

            /// <summary>
            /// Matches the native DATA_BLOB layout: a byte count followed by a pointer to the
            /// bytes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct DataBlob
            {
                public int cbData;
                public IntPtr pbData;
            }

            [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            static extern bool CryptProtectData(ref DataBlob dataIn, string description, ref DataBlob entropy,
                IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

            [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
                IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

            [DllImport("kernel32.dll")]
            static extern IntPtr LocalFree(IntPtr mem);

            public static byte[] Protect(byte[] clear) => Run(clear, protect: true);
            public static byte[] Unprotect(byte[] sealedBytes) => Run(sealedBytes, protect: false);

            static byte[] Run(byte[] input, bool protect)
            {
                // Pinned so the garbage collector cannot move the arrays while native code reads
                // them.
                var inputHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
                var entropyHandle = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
                var inBlob = new DataBlob { cbData = input.Length, pbData = inputHandle.AddrOfPinnedObject() };
                var entropyBlob = new DataBlob { cbData = Entropy.Length, pbData = entropyHandle.AddrOfPinnedObject() };
                var outBlob = new DataBlob();
                try
                {
                    var ok = protect
                        ? CryptProtectData(ref inBlob, "SyraNo", ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outBlob)
                        : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outBlob);
                    // On failure the finally block still unpins the buffers before null is
                    // returned.
                    if (!ok) return null;
                    var output = new byte[outBlob.cbData];
                    // Copied into managed memory before the finally block frees the native buffer.
                    Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
                    return output;
                }
                finally
                {
                    inputHandle.Free();
                    entropyHandle.Free();
                    // DPAPI allocates the output with LocalAlloc, so it must be released with
                    // LocalFree; the check skips the free when nothing was allocated.
                    if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
                }
            }
        }
    }
}
