// Stand-in for HyperLiquid.Net (not served here): signs exchange ("L1") actions as Hyperliquid's
// public API docs describe it, with Nethereum.Signer:
//   connectionId = keccak256(msgpack(action) ++ nonce as 8 bytes big-endian
//                            ++ (0x00 | 0x01 ++ 20-byte vault address)
//                            [++ 0x00 ++ expiresAfter as 8 bytes big-endian])
//   the phantom agent Agent(string source,bytes32 connectionId), source "a" on mainnet, "b" otherwise,
//   is signed as EIP-712 typed data under the domain
//   EIP712Domain(string name,string version,uint256 chainId,address verifyingContract)
//   = ("Exchange", "1", 1337, 0x0000000000000000000000000000000000000000),
// giving {"r": "0x..", "s": "0x..", "v": 27|28}. The msgpack encoding is that of the action's JSON with
// its keys in the order they were added (the order the API docs list them).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nethereum.Signer;
using Nethereum.Util;

namespace HyperLiquid.Net.Internal
{
    internal static class HyperLiquidSigner
    {
        private const string DomainType = "EIP712Domain(string name,string version,uint256 chainId,address verifyingContract)";
        private const string AgentType = "Agent(string source,bytes32 connectionId)";
        private const long ExchangeChainId = 1337;

        public static JsonObject SignL1Action(
            JsonObject action,
            string privateKey,
            long nonce,
            string vaultAddress,
            long? expiresAfter,
            bool isMainnet)
        {
            var connectionId = ComputeConnectionId(action, nonce, vaultAddress, expiresAfter);
            var digest = ComputeAgentDigest(isMainnet ? "a" : "b", connectionId);

            var key = new EthECKey(privateKey.Trim());
            var signature = key.SignAndCalculateV(digest);
            var v = signature.V[0] < 27 ? signature.V[0] + 27 : signature.V[0];

            return new JsonObject
            {
                ["r"] = "0x" + ToHex(LeftPad(signature.R, 32)),
                ["s"] = "0x" + ToHex(LeftPad(signature.S, 32)),
                ["v"] = v
            };
        }

        public static byte[] ComputeConnectionId(JsonObject action, long nonce, string vaultAddress, long? expiresAfter)
        {
            var data = new List<byte>(MessagePack(action));
            data.AddRange(BigEndian(nonce));

            if (string.IsNullOrWhiteSpace(vaultAddress))
            {
                data.Add(0x00);
            }
            else
            {
                data.Add(0x01);
                data.AddRange(FromHex(vaultAddress));
            }

            if (expiresAfter.HasValue)
            {
                data.Add(0x00);
                data.AddRange(BigEndian(expiresAfter.Value));
            }

            return Keccak(data.ToArray());
        }

        public static byte[] ComputeAgentDigest(string source, byte[] connectionId)
        {
            var domainSeparator = Keccak(Concat(
                Keccak(Encoding.UTF8.GetBytes(DomainType)),
                Keccak(Encoding.UTF8.GetBytes("Exchange")),
                Keccak(Encoding.UTF8.GetBytes("1")),
                LeftPad(BigEndian(ExchangeChainId), 32),
                new byte[32]));

            var structHash = Keccak(Concat(
                Keccak(Encoding.UTF8.GetBytes(AgentType)),
                Keccak(Encoding.UTF8.GetBytes(source)),
                connectionId));

            return Keccak(Concat(new byte[] { 0x19, 0x01 }, domainSeparator, structHash));
        }

        /// <summary>
        /// MessagePack of a JSON tree: objects as maps (keys in insertion order), arrays, strings,
        /// whole numbers as the smallest int/uint form, booleans and nil.
        /// </summary>
        public static byte[] MessagePack(JsonNode node)
        {
            var output = new List<byte>();
            WriteNode(output, node);
            return output.ToArray();
        }

        private static void WriteNode(List<byte> output, JsonNode node)
        {
            switch (node)
            {
                case null:
                    output.Add(0xc0);
                    break;
                case JsonObject obj:
                    WriteHeader(output, obj.Count, 0x80, 16, 0xde, 0xdf);
                    foreach (var pair in obj)
                    {
                        WriteString(output, pair.Key);
                        WriteNode(output, pair.Value);
                    }
                    break;
                case JsonArray array:
                    WriteHeader(output, array.Count, 0x90, 16, 0xdc, 0xdd);
                    foreach (var item in array)
                    {
                        WriteNode(output, item);
                    }
                    break;
                case JsonValue value:
                    WriteValue(output, value);
                    break;
            }
        }

        private static void WriteValue(List<byte> output, JsonValue value)
        {
            switch (value.GetValueKind())
            {
                case JsonValueKind.String:
                    WriteString(output, value.GetValue<string>());
                    break;
                case JsonValueKind.True:
                    output.Add(0xc3);
                    break;
                case JsonValueKind.False:
                    output.Add(0xc2);
                    break;
                case JsonValueKind.Null:
                    output.Add(0xc0);
                    break;
                case JsonValueKind.Number:
                    var text = value.ToJsonString();
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                    {
                        WriteInteger(output, integer);
                    }
                    else if (ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unsigned))
                    {
                        output.Add(0xcf);
                        output.AddRange(BigEndian((long)unsigned));
                    }
                    else
                    {
                        output.Add(0xcb);
                        var bytes = BitConverter.GetBytes(double.Parse(text, CultureInfo.InvariantCulture));
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(bytes);
                        }
                        output.AddRange(bytes);
                    }
                    break;
                default:
                    throw new NotSupportedException("Cannot encode JSON value " + value.ToJsonString());
            }
        }

        private static void WriteHeader(List<byte> output, int count, byte fixPrefix, int fixLimit, byte prefix16, byte prefix32)
        {
            if (count < fixLimit)
            {
                output.Add((byte)(fixPrefix | count));
            }
            else if (count <= ushort.MaxValue)
            {
                output.Add(prefix16);
                output.Add((byte)(count >> 8));
                output.Add((byte)count);
            }
            else
            {
                output.Add(prefix32);
                output.AddRange(BigEndian32((uint)count));
            }
        }

        private static void WriteString(List<byte> output, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length < 32)
            {
                output.Add((byte)(0xa0 | bytes.Length));
            }
            else if (bytes.Length <= byte.MaxValue)
            {
                output.Add(0xd9);
                output.Add((byte)bytes.Length);
            }
            else if (bytes.Length <= ushort.MaxValue)
            {
                output.Add(0xda);
                output.Add((byte)(bytes.Length >> 8));
                output.Add((byte)bytes.Length);
            }
            else
            {
                output.Add(0xdb);
                output.AddRange(BigEndian32((uint)bytes.Length));
            }

            output.AddRange(bytes);
        }

        private static void WriteInteger(List<byte> output, long value)
        {
            if (value >= 0)
            {
                if (value < 128)
                {
                    output.Add((byte)value);
                }
                else if (value <= byte.MaxValue)
                {
                    output.Add(0xcc);
                    output.Add((byte)value);
                }
                else if (value <= ushort.MaxValue)
                {
                    output.Add(0xcd);
                    output.Add((byte)(value >> 8));
                    output.Add((byte)value);
                }
                else if (value <= uint.MaxValue)
                {
                    output.Add(0xce);
                    output.AddRange(BigEndian32((uint)value));
                }
                else
                {
                    output.Add(0xcf);
                    output.AddRange(BigEndian(value));
                }

                return;
            }

            if (value >= -32)
            {
                output.Add((byte)(0xe0 | (value + 32)));
            }
            else if (value >= sbyte.MinValue)
            {
                output.Add(0xd0);
                output.Add((byte)(sbyte)value);
            }
            else if (value >= short.MinValue)
            {
                output.Add(0xd1);
                output.Add((byte)(value >> 8));
                output.Add((byte)value);
            }
            else if (value >= int.MinValue)
            {
                output.Add(0xd2);
                output.AddRange(BigEndian32((uint)(int)value));
            }
            else
            {
                output.Add(0xd3);
                output.AddRange(BigEndian(value));
            }
        }

        private static byte[] Keccak(byte[] data)
        {
            return Sha3Keccack.Current.CalculateHash(data);
        }

        private static byte[] BigEndian(long value)
        {
            var bytes = new byte[8];
            for (var i = 7; i >= 0; i--)
            {
                bytes[i] = (byte)value;
                value >>= 8;
            }

            return bytes;
        }

        private static byte[] BigEndian32(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] LeftPad(byte[] value, int length)
        {
            if (value.Length >= length)
            {
                return value;
            }

            var padded = new byte[length];
            Buffer.BlockCopy(value, 0, padded, length - value.Length, value.Length);
            return padded;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var output = new List<byte>();
            foreach (var part in parts)
            {
                output.AddRange(part);
            }

            return output.ToArray();
        }

        private static byte[] FromHex(string hex)
        {
            hex = hex.Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hex = hex.Substring(2);
            }

            return Convert.FromHexString(hex);
        }

        private static string ToHex(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
