// Stand-in for the M2Mqtt client library (not served; no served MQTT client loads on net48): a
// small MQTT 3.1.1 client over TCP with the members MqttConsoleApplication calls. It connects with
// a clean session, subscribes, delivers publishes with their QoS 1 and 2 acknowledgements, and
// sends keep-alive pings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public abstract class MqttMsgBase
    {
        public const byte QOS_LEVEL_EXACTLY_ONCE = 0x02;
    }

    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message, bool dupFlag)
        {
            Topic = topic;
            Message = message;
            DupFlag = dupFlag;
        }

        public string Topic { get; private set; }
        public byte[] Message { get; private set; }
        public bool DupFlag { get; private set; }
    }
}

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;
        public event EventHandler MqttMsgDisconnected;

        private const ushort KeepAliveSeconds = 60;
        private const int BrokerPort = 1883;
        private readonly IPAddress brokerAddress;
        private TcpClient tcp;
        private Stream stream;
        private readonly object writeLock = new object();
        private ushort packetId;
        private Timer pinger;

        public MqttClient(IPAddress brokerIpAddress)
        {
            brokerAddress = brokerIpAddress;
        }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Connects with a clean session and returns the broker's CONNACK return code (0 accepted).
        /// </summary>
        public byte Connect(string clientId)
        {
            tcp = new TcpClient();
            tcp.Connect(brokerAddress, BrokerPort);
            stream = tcp.GetStream();
            var body = new List<byte>();
            AddString(body, "MQTT");
            body.Add(4);    // protocol level 3.1.1
            body.Add(0x02); // clean session
            body.Add((byte)(KeepAliveSeconds >> 8));
            body.Add((byte)KeepAliveSeconds);
            AddString(body, clientId);
            Write(0x10, body);
            byte header;
            byte[] connack = ReadPacket(out header);
            if (header >> 4 != 2 || connack.Length < 2)
                throw new IOException("MQTT broker did not acknowledge the connection.");
            if (connack[1] != 0)
                return connack[1];
            IsConnected = true;
            new Thread(ReadLoop) { IsBackground = true, Name = "MQTT reader" }.Start();
            pinger = new Timer(_ => Send(0xC0), null, KeepAliveSeconds * 500, KeepAliveSeconds * 500);
            return 0;
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            var body = new List<byte>();
            ushort id = NextPacketId();
            body.Add((byte)(id >> 8));
            body.Add((byte)id);
            for (int i = 0; i < topics.Length; i++)
            {
                AddString(body, topics[i]);
                body.Add(qosLevels[i]);
            }
            Write(0x82, body);
            return id;
        }

        public void Disconnect()
        {
            if (!IsConnected) return;
            Send(0xE0);
            Close();
        }

        private void ReadLoop()
        {
            try
            {
                while (IsConnected)
                {
                    byte header;
                    byte[] packet = ReadPacket(out header);
                    // Packets other than PUBLISH and PUBREL, such as SUBACK and PINGRESP, are read
                    // and dropped here. This stub therefore raises no event when a subscription is
                    // acknowledged, unlike M2Mqtt, whose MqttMsgSubscribed event fires on SUBACK.
                    switch (header >> 4)
                    {
                        case 3: // PUBLISH
                            OnPublish(header, packet);
                            break;
                        case 6: // PUBREL: complete an exactly-once delivery
                            Write(0x70, new List<byte> { packet[0], packet[1] });
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // The connection is gone; Close reports it.
            }
            Close();
        }

        private void OnPublish(byte header, byte[] packet)
        {
            int qos = (header >> 1) & 0x03;
            int topicLength = (packet[0] << 8) | packet[1];
            string topic = Encoding.UTF8.GetString(packet, 2, topicLength);
            int offset = 2 + topicLength;
            if (qos > 0)
            {
                var id = new List<byte> { packet[offset], packet[offset + 1] };
                offset += 2;
                Write(qos == 1 ? (byte)0x40 : (byte)0x50, id); // PUBACK or PUBREC
            }
            var message = new byte[packet.Length - offset];
            Array.Copy(packet, offset, message, 0, message.Length);
            var handler = MqttMsgPublishReceived;
            if (handler != null)
                handler(this, new MqttMsgPublishEventArgs(topic, message, (header & 0x08) != 0));
        }

        private void Close()
        {
            lock (writeLock)
            {
                if (!IsConnected) return;
                IsConnected = false;
            }
            if (pinger != null) pinger.Dispose();
            tcp.Close();
            var handler = MqttMsgDisconnected;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private ushort NextPacketId()
        {
            lock (writeLock)
            {
                packetId = (ushort)(packetId == ushort.MaxValue ? 1 : packetId + 1);
                return packetId;
            }
        }

        private static void AddString(List<byte> body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }

        private void Send(byte header)
        {
            try { Write(header, new List<byte>()); }
            catch (Exception) { }
        }

        private void Write(byte header, List<byte> body)
        {
            var packet = new List<byte> { header };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            packet.AddRange(body);
            lock (writeLock)
            {
                stream.Write(packet.ToArray(), 0, packet.Count);
            }
        }

        private byte[] ReadPacket(out byte header)
        {
            header = ReadByte();
            int length = 0, multiplier = 1;
            byte digit;
            do
            {
                digit = ReadByte();
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            } while ((digit & 0x80) != 0);
            var packet = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(packet, read, length - read);
                if (n <= 0) throw new IOException("MQTT connection closed.");
                read += n;
            }
            return packet;
        }

        private byte ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("MQTT connection closed.");
            return (byte)b;
        }
    }
}
