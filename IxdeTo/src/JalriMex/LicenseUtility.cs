using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace JalriMex
{
    internal static class LicenseUtility
    {
        /// <summary>
        /// Read serial from license file
        /// </summary>
        /// <param name="licensePath">Absolute path of the license</param>
        /// <returns>Serial string</returns>
        internal static string GetLicenseSerial(string licensePath)
        {
            if (File.Exists(licensePath))
            {
                return File.ReadAllText(licensePath).Substring(0, 23);
            }

            return "";
        }

        /// <summary>
        /// Read license signature from license file
        /// </summary>
        /// <param name="licensePath">Absolute path of the license</param>
        /// <returns>Signature string</returns>
        internal static string GetLicenseSignature(string licensePath)
        {
            if (File.Exists(licensePath))
            {
                return File.ReadAllText(licensePath).Substring(24);
            }
            return "";
        }


        /// <summary>
        /// Servers are tried in order, each with a 3 second receive timeout. If none answers, the
        /// local clock is used, so age checks then depend on the local time.
        /// </summary>
        public static DateTime GetNetworkTime(bool asUTC = false)
        {
            string[] ntpServers = { "time.windows.com", "ntp.neu6.edu.cn","ntp.lipi.go.id", "tock.stdtime.gov.tw", "time.esa.int", "time3.hs-augsburg.de", "time.nist.gov" };

            for (int i = 0; i < ntpServers.Length; ++i)
            {
                try
                {
                    // NTP message size - 16 bytes of the digest (RFC 2030)
                    var ntpData = new byte[48];

                    //Setting the Leap Indicator, Version Number and Mode values
                    ntpData[0] = 0x1B; // LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)

                    // Find NTP server host name with IP
                    var addresses = Dns.GetHostEntry(ntpServers[i]).AddressList;

                    // The UDP port number assigned to NTP is 123
                    var ipEndPoint = new IPEndPoint(addresses[0], 123);

                    // NTP uses UDP


                    using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        socket.Connect(ipEndPoint);
                        socket.ReceiveTimeout = 3000;
                        socket.Send(ntpData);
                        socket.Receive(ntpData);
                        socket.Close();
                    }

                    //Offset to get to the "Transmit Timestamp" field (time at which the reply 
                    //departed the server for the client, in 64-bit timestamp format."
                    const byte serverReplyTime = 40;

                    //Get the seconds part

                    ulong intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);

                    //Get the seconds fraction
                    ulong fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);

                    intPart = SwapEndianness(intPart);
                    fractPart = SwapEndianness(fractPart);

                    // The seconds count from 1900. The fraction is in units of 1/2^32 s, so
                    // 0x80000000 adds 500 ms. ulong keeps intPart * 1000 from overflowing.
                    var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

                    //**UTC** time
                    var networkDateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)milliseconds);

                    return asUTC ? networkDateTime : networkDateTime.ToLocalTime();
                }
                catch (Exception)
                {
                    // Couln't reach this NTP
                    LicensingLogger.Warning("Server '" + ntpServers[i] + "' not reachable.");
                    continue;
                }
            }


            return asUTC ? DateTime.Now.ToUniversalTime() : DateTime.Now;
        }

        /// <summary>
        /// NTP fields are big-endian while BitConverter reads in host order, so this assumes a
        /// little-endian host. Only the low 32 bits are kept, so 0x11223344 becomes 0x44332211.
        /// </summary>
        private static uint SwapEndianness(ulong value)
        {
            return (uint)(((value & 0x000000ff) << 24) +
                           ((value & 0x0000ff00) << 8) +
                           ((value & 0x00ff0000) >> 8) +
                           ((value & 0xff000000) >> 24));
        }

    }
}
