/*
 * IAX2 on the wire (RFC 5456): the frame and information-element codes used here, full and mini
 * frames, the information elements, the G.711 µ-law codec and the MD5 challenge answer. IaxLink
 * keeps one call's call numbers, sequence numbers and clock and sends that call's frames; the
 * session's calls (IaxCall) and the node stand-in both use it. It keeps every full frame it sends
 * (all but ACK, INVAL and VNAK) until the peer acknowledges it, by an ACK with its timestamp or by
 * the ISeq of any frame, and resends it with the retransmit bit when its owner's tick says so or a
 * VNAK asks. It ACKs a received frame it has already had again instead of handing it on, and
 * answers one from ahead of the sequence with a VNAK.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace IaxTest;

public static class Iax2
{
    // Frame types.
    public const byte DtmfEnd = 1, Voice = 2, Control = 4, Iax = 6, Text = 7, DtmfBegin = 12;
    // Subclasses of IAX frames.
    public const byte New = 1, Ping = 2, Pong = 3, Ack = 4, Hangup = 5, Reject = 6, Accept = 7,
        AuthReq = 8, AuthRep = 9, Inval = 10, LagRq = 11, LagRp = 12, Vnak = 18, CallToken = 40;
    // Subclasses of control frames.
    public const byte ControlHangup = 1, Answer = 4, Busy = 5, Key = 12, Unkey = 13;
    // Information elements.
    public const byte IeCalledNumber = 1, IeCallingNumber = 2, IeCallingName = 4, IeUsername = 6,
        IeCapability = 8, IeFormat = 9, IeVersion = 11, IeAuthMethods = 14, IeChallenge = 15,
        IeMd5Result = 16, IeCause = 22, IeCauseCode = 42, IeCallToken = 54;
    public const uint FormatUlaw = 4;
    public const ushort AuthMd5 = 2;
    // Q.931 cause codes: user busy, call rejected.
    public const byte CauseBusy = 17, CauseRejected = 21;

    /// <summary>The MD5 answer to a challenge: lower-case hex of MD5(challenge + secret).</summary>
    public static string Md5Answer(string challenge, string secret) =>
        Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(challenge + secret)));

    public static byte UlawEncode(short sample)
    {
        int s = sample, sign = 0;
        if (s < 0) { s = -s; sign = 0x80; }
        s = Math.Min(s, 32635) + 0x84;
        int exponent = 7;
        for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
        int mantissa = (s >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    public static short UlawDecode(byte u)
    {
        int v = ~u & 0xFF;
        int sample = (((v & 0x0F) << 3) + 0x84 << ((v >> 4) & 7)) - 0x84;
        return (short)((v & 0x80) != 0 ? -sample : sample);
    }

    public static byte[] Encode(short[] pcm)
    {
        var b = new byte[pcm.Length];
        for (int i = 0; i < b.Length; i++) b[i] = UlawEncode(pcm[i]);
        return b;
    }

    public static short[] Decode(byte[] ulaw)
    {
        var s = new short[ulaw.Length];
        for (int i = 0; i < s.Length; i++) s[i] = UlawDecode(ulaw[i]);
        return s;
    }
}

/// <summary>One IAX2 frame. A mini frame has only Source, Timestamp (16 bits) and Data.</summary>
public sealed class IaxFrame
{
    public bool Full;
    public int Source, Dest;
    public uint Timestamp;
    public byte OSeq, ISeq, Type, Sub;
    public byte[] Data = [];

    /// <summary>Null for what is too short, and for meta frames (source call number 0).</summary>
    public static IaxFrame? Parse(byte[] b)
    {
        if (b.Length < 4) return null;
        int source = (b[0] << 8) | b[1];
        if ((source & 0x8000) == 0)
            return source == 0 ? null : new IaxFrame { Source = source, Timestamp = (uint)((b[2] << 8) | b[3]), Data = b[4..] };
        if (b.Length < 12) return null;
        return new IaxFrame
        {
            Full = true, Source = source & 0x7FFF, Dest = ((b[2] << 8) | b[3]) & 0x7FFF,
            Timestamp = (uint)((b[4] << 24) | (b[5] << 16) | (b[6] << 8) | b[7]),
            OSeq = b[8], ISeq = b[9], Type = b[10], Sub = b[11], Data = b[12..],
        };
    }

    public byte[] ToBytes()
    {
        if (!Full)
        {
            var m = new byte[4 + Data.Length];
            m[0] = (byte)(Source >> 8); m[1] = (byte)Source; m[2] = (byte)(Timestamp >> 8); m[3] = (byte)Timestamp;
            Data.CopyTo(m, 4);
            return m;
        }
        var f = new byte[12 + Data.Length];
        f[0] = (byte)(0x80 | Source >> 8); f[1] = (byte)Source;
        f[2] = (byte)(Dest >> 8 & 0x7F); f[3] = (byte)Dest;
        f[4] = (byte)(Timestamp >> 24); f[5] = (byte)(Timestamp >> 16); f[6] = (byte)(Timestamp >> 8); f[7] = (byte)Timestamp;
        f[8] = OSeq; f[9] = ISeq; f[10] = Type; f[11] = Sub;
        Data.CopyTo(f, 12);
        return f;
    }

    /// <summary>The frame's text (a TEXT frame, a string IE's bytes) without trailing NULs.</summary>
    public string TextData => Encoding.UTF8.GetString(Data).TrimEnd('\0');
}

/// <summary>Information elements: one byte id, one byte length, the value.</summary>
public sealed class IaxIes
{
    readonly List<(byte Id, byte[] Value)> list = [];

    public IaxIes Add(byte id, byte[] value) { list.Add((id, value)); return this; }
    public IaxIes Add(byte id, string value) => Add(id, Encoding.UTF8.GetBytes(value));
    public IaxIes Add(byte id, ushort value) => Add(id, [(byte)(value >> 8), (byte)value]);
    public IaxIes Add(byte id, uint value) => Add(id, [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
    public IaxIes Add(byte id, byte value) => Add(id, [value]);

    public byte[] ToBytes()
    {
        var ms = new MemoryStream();
        foreach (var (id, v) in list) { ms.WriteByte(id); ms.WriteByte((byte)v.Length); ms.Write(v); }
        return ms.ToArray();
    }

    public static IaxIes Parse(byte[] data)
    {
        var ies = new IaxIes();
        for (int i = 0; i + 2 <= data.Length && i + 2 + data[i + 1] <= data.Length; i += 2 + data[i + 1])
            ies.Add(data[i], data[(i + 2)..(i + 2 + data[i + 1])]);
        return ies;
    }

    byte[]? Get(byte id) => list.FirstOrDefault(e => e.Id == id).Value;
    public string? Text(byte id) => Get(id) is { } v ? Encoding.UTF8.GetString(v) : null;
    public uint? Number(byte id) => Get(id) is { } v ? v.Aggregate(0u, (n, b) => n << 8 | b) : null;
}

/// <summary>
/// One call's side of the wire: its call numbers, the sequence numbers, the call's clock for
/// timestamps, and the sending of full frames, ACKs and voice (a full voice frame first and when
/// the 16-bit timestamp wraps, mini frames otherwise), and the sent frames not yet acknowledged.
/// Safe to send from several threads.
/// </summary>
public sealed class IaxLink(UdpClient udp, IPEndPoint peer, int localCall)
{
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly object gate = new();
    byte oseq, iseq;
    uint lastVoice = uint.MaxValue;
    readonly List<Sent> unacked = [];

    sealed record Sent(byte Seq, uint Timestamp, byte[] Bytes)
    {
        public int Tries;
        public long Due = Environment.TickCount64 + 1000;
    }

    public IPEndPoint Peer => peer;
    public int LocalCall => localCall;
    public int RemoteCall { get; set; }
    public uint Now => (uint)clock.ElapsedMilliseconds;

    /// <summary>
    /// Takes in a received full frame: its ISeq, and an ACK's timestamp, acknowledge sent frames; a
    /// VNAK resends those from its ISeq on. True when the owner is to handle the frame: the next one
    /// in sequence, an INVAL or a CALLTOKEN. An older one is ACKed again, a newer one gets a VNAK.
    /// </summary>
    public bool Received(IaxFrame f)
    {
        lock (gate)
        {
            bool ack = f.Type == Iax2.Iax && f.Sub == Iax2.Ack;
            unacked.RemoveAll(s => (sbyte)(f.ISeq - s.Seq) > 0 || ack && s.Timestamp == f.Timestamp);
            if (f.Type == Iax2.Iax && f.Sub is Iax2.Ack or Iax2.Inval or Iax2.Vnak or Iax2.CallToken)
            {
                if (f.Sub == Iax2.Vnak)
                    foreach (var s in unacked.Where(s => (sbyte)(s.Seq - f.ISeq) >= 0)) Resend(s);
                return f.Sub is Iax2.Inval or Iax2.CallToken;
            }
            if (f.OSeq == iseq)
            {
                iseq++;
                return true;
            }
            if ((byte)(iseq - f.OSeq) is > 0 and < 128) Ack(f);
            else Send(Iax2.Iax, Iax2.Vnak);
            return false;
        }
    }

    /// <summary>Resends each unacknowledged frame whose time has come, 1, 2, 4 and 8 s apart; false
    /// when one has been sent five times unanswered.</summary>
    public bool ResendDue()
    {
        lock (gate)
        {
            foreach (var s in unacked.Where(s => s.Due <= Environment.TickCount64))
            {
                if (s.Tries == 4) return false;
                Resend(s);
                s.Due = Environment.TickCount64 + Math.Min(8000, 2000 << s.Tries++);
            }
            return true;
        }
    }

    void Resend(Sent s)
    {
        s.Bytes[2] |= 0x80;   // the R bit
        Put(s.Bytes);
    }

    /// <summary>Starts the call's link over (new sequence numbers, no remote call number), as for a NEW sent again.</summary>
    public void Restart()
    {
        lock (gate)
        {
            (oseq, iseq, RemoteCall) = (0, 0, 0);
            unacked.Clear();
        }
    }

    public void Send(byte type, byte sub, byte[]? data = null, uint? timestamp = null)
    {
        lock (gate)
        {
            var f = new IaxFrame { Full = true, Source = localCall, Dest = RemoteCall, Timestamp = timestamp ?? Now,
                OSeq = oseq, ISeq = iseq, Type = type, Sub = sub, Data = data ?? [] };
            var bytes = f.ToBytes();
            if (!(type == Iax2.Iax && sub is Iax2.Ack or Iax2.Inval or Iax2.Vnak))
            {
                oseq++;
                unacked.Add(new Sent(f.OSeq, f.Timestamp, bytes));
            }
            Put(bytes);
        }
    }

    public void Send(byte type, byte sub, IaxIes ies) => Send(type, sub, ies.ToBytes());

    /// <summary>ACKs a full frame, echoing its timestamp.</summary>
    public void Ack(IaxFrame f) => Send(Iax2.Iax, Iax2.Ack, null, f.Timestamp);

    public void SendVoice(byte[] ulaw)
    {
        uint now = Now;
        lock (gate)
        {
            bool full = lastVoice == uint.MaxValue || now >> 16 != lastVoice >> 16;
            lastVoice = now;
            if (full) Send(Iax2.Voice, (byte)Iax2.FormatUlaw, ulaw, now);
            else Put(new IaxFrame { Source = localCall, Timestamp = now & 0xFFFF, Data = ulaw }.ToBytes());
        }
    }

    void Put(byte[] bytes)
    {
        try { udp.Send(bytes, bytes.Length, peer); }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }
}
