// Stand-in for the payment applet in the management engine (a device), compiled into
// ProviderManager with the members BelririxAppletProvisioner calls. It runs the applet's side of
// the exchange with the backend: S1 is a fresh random nonce, M3 = SHA-256(S1 || S2), and M4 (the
// backend's CA certificate) is sealed into data laid out so that the provisioner finds it:
//   0..8 magic, 8 client area length, 12..25 applet certificate expiry ("yyMMddHHmmssZ", two
//   years from sealing), 25 security level, 48 message length (0), 52 owner auth length (0),
//   56 CA certificate length; from 80 the client area (device info), then the CA certificate,
//   then SHA-256 over all before it. Data whose digest doesn't match is not the applet's.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ProviderManager
{
    internal static class PaymentAppletWrapper
    {
        private const int HEADER_LENGTH = 80;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("PAYAPPLT");
        private static readonly ConcurrentDictionary<IntPtr, byte[]> s_Sessions = new ConcurrentDictionary<IntPtr, byte[]>();
        private static long s_NextSession;

        public static int ProvisionEpid()
        {
            return 0;
        }

        public static bool PaymentAppletInit()
        {
            return true;
        }

        public static IntPtr PaymentAppletOpenSession()
        {
            IntPtr session = new IntPtr(Interlocked.Increment(ref s_NextSession));
            s_Sessions[session] = null;
            return session;
        }

        public static void PaymentAppletCloseSession(IntPtr session)
        {
            byte[] s1;
            s_Sessions.TryRemove(session, out s1);
        }

        public static byte[] GetS1(IntPtr session)
        {
            byte[] s1 = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(s1);
            s_Sessions[session] = s1;
            return s1;
        }

        public static byte[] ProcessS2GetM3(IntPtr session, byte[] s2)
        {
            byte[] s1;
            if (!s_Sessions.TryGetValue(session, out s1) || s1 == null) return null;
            using (var sha = SHA256.Create()) return sha.ComputeHash(s1.Concat(s2).ToArray());
        }

        public static byte[] ProcessM4ReturnSealedData(IntPtr session, byte[] m4)
        {
            byte[] device = DeviceInfo();
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            writer.Write(Magic);
            writer.Write(device.Length);
            writer.Write(Encoding.ASCII.GetBytes(DateTime.UtcNow.AddYears(2).ToString("yyMMddHHmmss") + "Z"));
            writer.Write((byte)'3');
            writer.Write(new byte[48 - 26]);
            writer.Write(0);
            writer.Write(0);
            writer.Write(m4.Length);
            writer.Write(new byte[HEADER_LENGTH - 60]);
            writer.Write(device);
            writer.Write(m4);
            writer.Flush();
            using (var sha = SHA256.Create()) writer.Write(sha.ComputeHash(data.ToArray()));
            return data.ToArray();
        }

        public static byte[] GetDeviceInfo(IntPtr session, byte[] sealedData)
        {
            return Open(sealedData) ? sealedData.Skip(HEADER_LENGTH).Take(BitConverter.ToInt32(sealedData, 8)).ToArray() : null;
        }

        public static byte[] GetSecurityLevel(IntPtr session, byte[] sealedData)
        {
            return Open(sealedData) ? sealedData.Skip(25).Take(1).ToArray() : null;
        }

        public static byte[] GetCertExpirationDate(IntPtr session, byte[] sealedData)
        {
            return Open(sealedData) ? sealedData.Skip(12).Take(13).ToArray() : null;
        }

        // 32 hex digits that name this device.
        private static byte[] DeviceInfo()
        {
            using (var sha = SHA256.Create())
                return Encoding.ASCII.GetBytes(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 16).Replace("-", ""));
        }

        private static bool Open(byte[] sealedData)
        {
            if (sealedData == null || sealedData.Length < HEADER_LENGTH + 32 || !sealedData.Take(8).SequenceEqual(Magic)) return false;
            using (var sha = SHA256.Create())
                return sha.ComputeHash(sealedData, 0, sealedData.Length - 32).SequenceEqual(sealedData.Skip(sealedData.Length - 32));
        }
    }
}
