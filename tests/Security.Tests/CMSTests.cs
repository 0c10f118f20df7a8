/*
 * Checks three behaviours of CMS: Encrypt closes both of its streams even when it throws, the
 * private StreamOutputCallback appends each block to the stream in m_callbackFile and closes it on
 * the final block, and Win32.CERT_ID has the size the signer layout needs. The callback test
 * reaches private members through reflection by name, so renaming them breaks it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using EncryptDecryptStream1;
using Xunit;

namespace Security.Tests
{
    public class CMSTests
    {
        [Fact]
        public void EncryptWithNoCertificatesThrowsAndClosesBothStreams()
        {
            string inPath = Path.GetTempFileName();
            string outPath = Path.GetTempFileName();
            File.WriteAllBytes(inPath, new byte[] { 1, 2, 3 });
            FileStream inFile = File.Open(inPath, FileMode.Open);
            FileStream outFile = File.Create(outPath);

            // A failure inside Encrypt, here a null collection, must still close both streams.
            Assert.Throws<NullReferenceException>(() => new CMS().Encrypt(null, inFile, outFile));

            Assert.False(inFile.CanRead);
            Assert.False(outFile.CanWrite);
        }

        [Fact]
        public void StreamOutputCallbackWritesBlocksInOrderAndClosesOnFinal()
        {
            string outPath = Path.GetTempFileName();
            FileStream outFile = File.Create(outPath);
            CMS cms = new CMS();
            // The callback writes to this private field, so it must be set before the first
            // invoke.
            typeof(CMS).GetField("m_callbackFile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cms, outFile);
            MethodInfo callback = typeof(CMS).GetMethod("StreamOutputCallback", BindingFlags.NonPublic | BindingFlags.Instance);
            byte[] first = { 10, 20, 30 };
            byte[] second = { 40, 50 };
            // One unmanaged buffer holds both blocks; the second starts at offset 3, right after
            // the first.
            IntPtr block = Marshal.AllocHGlobal(first.Length + second.Length);
            try
            {
                Marshal.Copy(first, 0, block, first.Length);
                Marshal.Copy(second, 0, block + first.Length, second.Length);

                // The final flag is false here, so the output file must stay open, as the next
                // assertion checks.
                Assert.True((bool)callback.Invoke(cms, new object[] { IntPtr.Zero, block, (uint)first.Length, false }));
                Assert.True(outFile.CanWrite);
                Assert.True((bool)callback.Invoke(cms, new object[] { IntPtr.Zero, block + first.Length, (uint)second.Length, true }));
            }
            finally
            {
                // Freed whether or not an assertion inside the try fails.
                Marshal.FreeHGlobal(block);
            }

            Assert.False(outFile.CanWrite);
            // Blocks of 3 and 2 bytes, written in call order, give these 5 bytes.
            Assert.Equal(new byte[] { 10, 20, 30, 40, 50 }, File.ReadAllBytes(outPath));
        }

        [Fact]
        public void SignerIdHoldsIssuerAndSerialNumberBlobs()
        {
            // CERT_ID is a DWORD, padded to pointer alignment, and a union whose largest member,
            // CERT_ISSUER_SERIAL_NUMBER, is two blobs; the signer fields after it rest on that size.
            Assert.Equal(IntPtr.Size + 2 * Marshal.SizeOf(typeof(Win32.BLOB)), Marshal.SizeOf(typeof(Win32.CERT_ID)));
        }
    }
}
