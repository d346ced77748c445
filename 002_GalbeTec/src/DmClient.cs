using System;
using System.Collections.Generic;
using Obverio.Shared;
using Godot;

/// Instant messages, kept per conversation: every character talked to gets
/// its own log, so switching between two whispers keeps both readable.
///
/// Conversations live for the session. Closing the window keeps them (and
/// counts unread answers); logging out starts again.
public static class DmClient
{
    /// One of them talked to the character.
    public static event Action<Conversation> Changed;

    /// The whisper window wants to be on screen. `byPlayer` tells whether the
    /// player asked — tabbing between contacts then does NOT count: the window
    /// follows the conversation on screen instead of bouncing it back.
    public static event Action<Conversation, bool> Opened;

    public sealed class Line
    {
        public string Name = "";
        public string Text = "";
        public bool Mine;
        public bool Note;       // "… is now offline"
    }

    public sealed class Conversation
    {
        public string Name = "";
        public List<Line> Lines { get; } = new();
        public bool? Online;          // null: not asked yet
        public KingdomId? Kingdom;
        public int Unread;
    }

    /// <summary>
    /// Keys ignore case, so "Mira" and "mira" share one conversation and one log.
    /// </summary>
    static readonly Dictionary<string, Conversation> Conversations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Creates and stores an empty conversation on first use, so callers never get null, even for a
    /// name that never whispered.
    /// </summary>
    public static Conversation Get(string name)
    {
        if (!Conversations.TryGetValue(name, out var conversation))
        {
            conversation = new Conversation { Name = name };
            Conversations[name] = conversation;
        }
        return conversation;
    }

    /// Open the conversation, refresh the status, clear the unread badge.
    public static void Open(string name)
    {
        var conversation = Get(name);
        // The badge clears before the window is raised, so listeners on Opened already see zero
        // unread.
        conversation.Unread = 0;
        Opened?.Invoke(conversation, true);
        // Online stays null until the status answer arrives; StatusChanged then fills it in.
        Online.Send(new DmQueryMsg { Name = name });
    }

    public static void Send(string name, string text)
    {
        // A null text counts as empty; blank or whitespace-only whispers are never sent.
        text = (text ?? "").Trim();
        if (text.Length > 0) Online.Send(new DmSendMsg { To = name, Text = text });
    }

    /// <summary>
    /// Only drops the conversations; subscribers to Changed and Opened stay attached.
    /// </summary>
    public static void Reset() => Conversations.Clear();

    /// Router for the whisper messages of the server.
    public static void Handle(ServerMsg message)
    {
        switch (message)
        {
            case DmMsg dm:
                Incoming(dm);
                break;

            case DmSentMsg sent:
                Outgoing(sent);
                break;

            case DmStatusMsg status:
                StatusChanged(status);
                break;
        }
    }

    /// The checking answer: the character is back, or just went away.
    static void StatusChanged(DmStatusMsg status)
    {
        var conversation = Get(status.Name);
        conversation.Online = status.Online;
        // Without a kingdom in the message the last known kingdom is kept rather than cleared.
        if (status.HasKingdom) conversation.Kingdom = status.Kingdom;
        Changed?.Invoke(conversation);
    }

    /// An answer out of the blue.
    static void Incoming(DmMsg message)
    {
        var conversation = Get(message.From);
        conversation.Lines.Add(new Line { Name = message.From, Text = message.Text });
        conversation.Online = true;                      // it has just typed — it is there
        if (message.HasKingdom) conversation.Kingdom = message.Kingdom;
        // Unread grows even if this conversation is already on screen; only Open sets it back to
        // zero.
        conversation.Unread++;

        Changed?.Invoke(conversation);
        // Passes false, so the window follows this conversation without counting it as the
        // player's choice.
        Opened?.Invoke(conversation, false);
        Sfx.Play("click", 1.0f, 0.06f);
    }

    /// Your own note, confirmed by the server. If nobody took it in (the
    /// server says `delivered: false`), say so in the log instead of
    /// pretending the whisper arrived.
    static void Outgoing(DmSentMsg sent)
    {
        var conversation = Get(sent.To);
        // The own line is logged only once the server echoes it, so a whisper the server never
        // confirms leaves no trace.
        conversation.Lines.Add(new Line
            { Name = GameSession.CharacterName, Text = sent.Text, Mine = true });
        // An undelivered whisper also marks the partner offline until the next status answer.
        conversation.Online = sent.Delivered;

        if (!sent.Delivered)
            conversation.Lines.Add(new Line { Text = string.Format(TKeys.Tr("DM_OFFLINE_NOTE"), sent.To), Note = true });

        Changed?.Invoke(conversation);
    }
}
