/*
 * One outgoing IAX2 call as the session places it: NEW with the caller's details and an empty
 * CALLTOKEN (sent again, with the token, when the node answers with one), the MD5 answer to the
 * node's challenge, ACCEPT and ANSWER, then voice, keying, DTMF and text, a PING and a LAGRQ
 * every two seconds whose echoed timestamps give the round-trip time, and how the call ended
 * (kind, reason, the causes the node gave). The session's receive loop hands it every frame for
 * its call number. A tick every 250 ms resends what the node has not acknowledged (IaxLink). An
 * answered call that hears nothing for 15 seconds, a frame sent five times unacknowledged, and an
 * INVAL from the node count as dropped.
 */
using System.Net;
using System.Net.Sockets;

namespace IaxTest;

internal sealed class IaxCall
{
    readonly IaxLink link;
    readonly string user, secret, callerId, called;
    readonly TaskCompletionSource up = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Timer? ticker;
    long lastHeard = Environment.TickCount64;
    int ticks, pings;
    string? token;

    public IaxCall(UdpClient udp, IPEndPoint peer, int localCall, string user, string secret, string callerId, string called)
    {
        link = new IaxLink(udp, peer, localCall);
        (this.user, this.secret, this.callerId, this.called) = (user, secret, callerId, called);
    }

    public int LocalCall => link.LocalCall;
    public int RemoteCall => link.RemoteCall;
    public bool Accepted { get; private set; }
    public bool Answered { get; private set; }
    public string RejectCause { get; private set; } = "";
    public string HangupCause { get; private set; } = "";
    public EndKind Kind { get; private set; }
    public string Reason { get; private set; } = "";
    public bool IsEnded => ended.Task.IsCompleted;
    public long StartMs { get; } = Environment.TickCount64;
    public int RttMs { get; private set; } = -1;
    /// <summary>Completes when the call is answered or has ended.</summary>
    public Task Up => up.Task;
    public Task Ended => ended.Task;
    public Action<byte[]>? Voice;
    public Action<string>? Text;

    public void Start()
    {
        ticker = new Timer(_ => Tick(), null, 250, 250);
        SendNew();
    }

    void SendNew() => link.Send(Iax2.Iax, Iax2.New, new IaxIes()
        .Add(Iax2.IeVersion, (ushort)2).Add(Iax2.IeCalledNumber, called).Add(Iax2.IeCallingNumber, callerId)
        .Add(Iax2.IeCallingName, callerId).Add(Iax2.IeUsername, user)
        .Add(Iax2.IeFormat, Iax2.FormatUlaw).Add(Iax2.IeCapability, Iax2.FormatUlaw).Add(Iax2.IeCallToken, token ?? ""));

    public void Handle(IaxFrame f)
    {
        if (IsEnded) return;
        Interlocked.Exchange(ref lastHeard, Environment.TickCount64);
        if (!f.Full)
        {
            if (Answered) Voice?.Invoke(f.Data);
            return;
        }
        if (!link.Received(f)) return;
        if (link.RemoteCall == 0 && !(f.Type == Iax2.Iax && f.Sub == Iax2.CallToken)) link.RemoteCall = f.Source;
        if (f.Type == Iax2.Iax)
        {
            var ies = IaxIes.Parse(f.Data);
            string cause = ies.Text(Iax2.IeCause) ?? "";
            bool busy = ies.Number(Iax2.IeCauseCode) == Iax2.CauseBusy;
            switch (f.Sub)
            {
                case Iax2.Inval: End(EndKind.Ended, "The node no longer knows this call"); return;
                case Iax2.CallToken:
                    if (token == null && ies.Text(Iax2.IeCallToken) is { Length: > 0 } t)
                    {
                        token = t;
                        link.Restart();
                        SendNew();
                    }
                    return;
                case Iax2.AuthReq:
                    if (((ies.Number(Iax2.IeAuthMethods) ?? 0) & Iax2.AuthMd5) == 0)
                        End(EndKind.Refused, "The node asks for an authentication other than MD5");
                    else link.Send(Iax2.Iax, Iax2.AuthRep, new IaxIes()
                        .Add(Iax2.IeMd5Result, Iax2.Md5Answer(ies.Text(Iax2.IeChallenge) ?? "", secret)));
                    return;
                case Iax2.Ping: link.Send(Iax2.Iax, Iax2.Pong, null, f.Timestamp); return;
                case Iax2.LagRq: link.Send(Iax2.Iax, Iax2.LagRp, null, f.Timestamp); return;
            }
            link.Ack(f);
            switch (f.Sub)
            {
                case Iax2.Accept: Accepted = true; break;
                case Iax2.Pong or Iax2.LagRp: RttMs = (int)(link.Now - f.Timestamp); break;
                case Iax2.Reject:
                    RejectCause = cause;
                    End(busy ? EndKind.Busy : EndKind.Refused, "The node refused the call" + (cause.Length > 0 ? ": " + cause : ""));
                    break;
                case Iax2.Hangup:
                    HangupCause = cause;
                    End(busy ? EndKind.Busy : EndKind.Ended, "The node ended the call" + (cause.Length > 0 ? ": " + cause : ""));
                    break;
            }
            return;
        }
        link.Ack(f);
        if (f.Type == Iax2.Control && f.Sub == Iax2.Answer && !Answered)
        {
            Answered = true;
            up.TrySetResult();
        }
        else if (f.Type == Iax2.Control && f.Sub == Iax2.Busy) End(EndKind.Busy, "The node is busy");
        else if (f.Type == Iax2.Control && f.Sub == Iax2.ControlHangup) End(EndKind.Ended, "The node ended the call");
        else if (f.Type == Iax2.Voice && Answered) Voice?.Invoke(f.Data);
        else if (f.Type == Iax2.Text) Text?.Invoke(f.TextData);
    }

    void Tick()
    {
        if (IsEnded) return;
        if (!link.ResendDue()) End(EndKind.Ended, "The node stopped acknowledging what was sent");
        else if (Answered && ticks++ % 8 == 0)
        {
            if (Environment.TickCount64 - Interlocked.Read(ref lastHeard) > 15000) End(EndKind.Ended, "The node stopped answering");
            else link.Send(Iax2.Iax, pings++ % 2 == 0 ? Iax2.Ping : Iax2.LagRq);
        }
    }

    public void SendVoice(byte[] ulaw) { if (Answered && !IsEnded) link.SendVoice(ulaw); }
    public void Send(byte type, byte sub, byte[]? data = null) { if (!IsEnded) link.Send(type, sub, data); }

    /// <summary>Hangs up (HANGUP with the cause) unless the call has already ended.</summary>
    public void Hangup(string reason)
    {
        if (IsEnded) return;
        link.Send(Iax2.Iax, Iax2.Hangup, new IaxIes().Add(Iax2.IeCause, reason).Add(Iax2.IeCauseCode, (byte)16));
        End(EndKind.Ended, reason);
    }

    /// <summary>Ends the call here without telling the node (it never answered).</summary>
    public void End(EndKind kind, string reason)
    {
        lock (ended)
        {
            if (IsEnded) return;
            (Kind, Reason) = (kind, reason);
            ticker?.Dispose();
            ended.TrySetResult();
        }
        up.TrySetResult();
    }
}
