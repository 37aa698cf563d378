// Stand-in for the maker's shared framework: one WebSocket frame (RFC 6455 section 5) and its
// wire form.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garvovex.Sense.Communication.Communication.WebSocketProtocol
{
    public enum WebSocketOpcode : byte
    {
        Continuation = 0x0,
        Text = 0x1,
        Binary = 0x2,
        Close = 0x8,
        Ping = 0x9,
        Pong = 0xA
    }

    public enum WebSocketCloseCode : ushort
    {
        NormalClosure = 1000
    }

    public class Frame
    {
        private static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        /// <param name="opcode">The frame type.</param>
        /// <param name="fragmented">True when more frames of the same message follow (FIN clear).</param>
        /// <param name="payload">The application data, unmasked; null for none.</param>
        /// <param name="mask">The masking key to use when the frame is sent masked; null draws a new one.</param>
        public Frame(WebSocketOpcode opcode, bool fragmented, byte[] payload, byte[] mask = null)
        {
            if (mask != null && mask.Length != 4)
            {
                throw new ArgumentException("A masking key has 4 bytes", nameof(mask));
            }
            Opcode = opcode;
            Fragmented = fragmented;
            Payload = payload ?? new byte[0];
            Mask = mask;
        }

        public WebSocketOpcode Opcode { get; }

        public bool Fragmented { get; }

        public bool Final => !Fragmented;

        /// <summary>The RSV1-3 bits as they came (bits 6-4 of the first byte); passed on as they are.</summary>
        public byte Rsv { get; set; }

        public byte[] Payload { get; }

        public byte[] Mask { get; }

        public bool IsControl => ((byte)Opcode & 0x8) != 0;

        /// <summary>The status code of a Close frame, or null when it carries none.</summary>
        public WebSocketCloseCode? CloseCode
            => Opcode == WebSocketOpcode.Close && Payload.Length >= 2 ? (WebSocketCloseCode)((Payload[0] << 8) | Payload[1]) : (WebSocketCloseCode?)null;

        public static Frame CloseFrame(WebSocketCloseCode code, string reason = null)
        {
            var reasonBytes = Encoding.UTF8.GetBytes(reason ?? string.Empty);
            var payload = new byte[2 + reasonBytes.Length];
            payload[0] = (byte)((ushort)code >> 8);
            payload[1] = (byte)((ushort)code & 0xFF);
            Buffer.BlockCopy(reasonBytes, 0, payload, 2, reasonBytes.Length);
            return new Frame(WebSocketOpcode.Close, false, payload);
        }

        /// <summary>The frame as sent: masked (by Mask, or a fresh key) when the sender is a client.</summary>
        public byte[] ToBytes(bool masked)
        {
            var length = Payload.LongLength;
            var lengthBytes = length < 126 ? 0 : length <= ushort.MaxValue ? 2 : 8;
            var headerLength = 2 + lengthBytes + (masked ? 4 : 0);
            var bytes = new byte[headerLength + length];
            bytes[0] = (byte)((Final ? 0x80 : 0) | ((Rsv & 0x7) << 4) | ((byte)Opcode & 0x0F));
            var maskBit = masked ? 0x80 : 0;
            if (lengthBytes == 0)
            {
                bytes[1] = (byte)(maskBit | (int)length);
            }
            else if (lengthBytes == 2)
            {
                bytes[1] = (byte)(maskBit | 126);
                bytes[2] = (byte)(length >> 8);
                bytes[3] = (byte)length;
            }
            else
            {
                bytes[1] = (byte)(maskBit | 127);
                for (var i = 0; i < 8; i++)
                {
                    bytes[2 + i] = (byte)(length >> (56 - 8 * i));
                }
            }
            Buffer.BlockCopy(Payload, 0, bytes, headerLength, Payload.Length);
            if (masked)
            {
                var key = Mask;
                if (key == null)
                {
                    key = new byte[4];
                    lock (_random)
                    {
                        _random.GetBytes(key);
                    }
                }
                Buffer.BlockCopy(key, 0, bytes, 2 + lengthBytes, 4);
                ApplyMask(bytes, headerLength, Payload.Length, key);
            }
            return bytes;
        }

        /// <summary>XORs the bytes with the masking key; masking and unmasking are the same.</summary>
        public static void ApplyMask(byte[] data, int offset, int count, byte[] key)
        {
            for (var i = 0; i < count; i++)
            {
                data[offset + i] ^= key[i & 3];
            }
        }

        /// <summary>
        /// A one-line description for traces. fullPayload shows the whole payload instead of its
        /// first 100 bytes; payloadAsText shows Text and Close payloads as UTF-8 text, others as hex.
        /// </summary>
        public string TraceString(bool fullPayload, bool payloadAsText)
        {
            var sb = new StringBuilder();
            sb.Append(Opcode).Append(Final ? "" : " (fragment)").Append(", ").Append(Payload.Length.ToString(CultureInfo.InvariantCulture)).Append(" bytes");
            if (Rsv != 0)
            {
                sb.Append(", rsv ").Append(Rsv.ToString(CultureInfo.InvariantCulture));
            }
            var shown = fullPayload ? Payload.Length : Math.Min(Payload.Length, 100);
            if (shown == 0)
            {
                return sb.ToString();
            }
            sb.Append(": ");
            if (payloadAsText && Opcode == WebSocketOpcode.Text)
            {
                sb.Append(Encoding.UTF8.GetString(Payload, 0, shown));
            }
            else if (payloadAsText && Opcode == WebSocketOpcode.Close)
            {
                sb.Append(CloseCode?.ToString() ?? "");
                if (Payload.Length > 2) sb.Append(' ').Append(Encoding.UTF8.GetString(Payload, 2, Math.Max(0, shown - 2)));
            }
            else
            {
                sb.Append(BitConverter.ToString(Payload, 0, shown));
            }
            if (shown < Payload.Length)
            {
                sb.Append("...");
            }
            return sb.ToString();
        }

        public override string ToString() => TraceString(false, true);
    }
}
