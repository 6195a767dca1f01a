/*
 * Tests the static helpers. Host names resolve to IPv4 addresses, and a failed lookup is reported
 * through errMsg. A packet is built and taken apart by hand to confirm its header layout and its
 * encrypted, serialized payload. Bytes that cannot be read, or a type outside those sessions
 * exchange, come back as an XmlObject error. The DoubleBuffered extension is also checked against
 * Control's protected property.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using AbstractTcpLib;
using Xunit;
using static AbstractTcpLib.Core;

namespace AbstractTcpLib.Tests
{
    /// <summary>
    /// Address helpers, packets and the double-buffering helper.
    /// </summary>
    public class UtilitiesTests
    {
        [Fact]
        public void GetIpAddressResolvesLocalhostAndReportsAnUnknownHost()
        {
            // Resolving "localhost" yields an IPv4 address, and every address from
            // GetLocalIpAddresses is IPv4 too.
            Assert.True(Utilities.GetIpAddress("localhost", out IPAddress address, out string errMsg), errMsg);
            Assert.Equal(AddressFamily.InterNetwork, address.AddressFamily);
            Assert.Contains(IPAddress.Loopback, Utilities.ResolveIpAddresses("localhost"));
            Assert.All(Utilities.GetLocalIpAddresses(), ip => Assert.Equal(AddressFamily.InterNetwork, ip.AddressFamily));

            Assert.False(Utilities.GetIpAddress("bad..name", out address, out errMsg));   // refused by the resolver itself: no query leaves the machine
            // On failure the out address is null and errMsg is filled in.
            Assert.Null(address);
            Assert.NotEqual("", errMsg);
        }

        [Fact]
        public void PacketHoldsItsLengthOptionsAndPayload()
        {
            AesEncryptor encryptor = new AesEncryptor("123456789!AbCdEf");
            byte[] packet = Utilities.CreatePacket("payload", encryptor, true);
            // The packet starts with a 4-byte payload length, then one options byte, then the
            // payload. A 100-byte payload therefore makes a 105-byte packet whose first int is
            // 100.
            Assert.Equal(packet.Length - 5, BitConverter.ToInt32(packet, 0));
            // The options byte records the data format, the encryption and the compression used.
            PacketOptions options = new PacketOptions(packet[4]);
            Assert.Equal(PacketOptions.DataFormat.SerializedData, options.dataFormat);
            Assert.Equal(PacketOptions.Encryption.Enabled, options.encryption);

            byte[] payload = new byte[packet.Length - 5];
            Array.Copy(packet, 5, payload, 0, payload.Length);
            Type type = null;
            // The payload is decrypted with the same encryptor, then deserialized with the
            // compression read from the options byte.
            Assert.Equal("payload", Utilities.DeSerialize(encryptor.Decrypt(payload), ref type, options.compression, Assembly.GetExecutingAssembly()));

            // Unreadable bytes do not throw. They come back as an XmlObject named
            // "DeserializationException".
            XmlObject garbage = (XmlObject)Utilities.DeSerialize(new byte[] { 1, 2, 3 }, ref type, PacketOptions.Compression.Disabled, Assembly.GetExecutingAssembly());
            Assert.Equal("DeserializationException", garbage.Name);

            // Only the types sessions exchange are read back: another framework type is refused.
            byte[] other = Utilities.Serialize(new System.Text.StringBuilder("text"), PacketOptions.Compression.Disabled);
            Assert.Equal("DeserializationException", Assert.IsType<XmlObject>(Utilities.DeSerialize(other, ref type, PacketOptions.Compression.Disabled, Assembly.GetExecutingAssembly())).Name);
        }

        [Fact]
        public void DoubleBufferedSetsTheProtectedProperty()
        {
            using (ListView listView = new ListView())
            {
                // DoubleBuffered is protected on Control, so the test reads it through reflection
                // with NonPublic.
                PropertyInfo property = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                listView.DoubleBuffered(true);
                Assert.True((bool)property.GetValue(listView));
                listView.DoubleBuffered(false);
                Assert.False((bool)property.GetValue(listView));
            }
        }
    }
}
