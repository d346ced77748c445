/*
 * Requests a switch to game channel 1 to 6 over the online connection and shows a waiting overlay;
 * Remember records the channel in the session and in the login section of the user settings file.
 */
using Obverio.Shared;
using Godot;

public static class ChannelSwitcher
{
    const string SettingsPath = "user://settings.cfg";
    const string Section = "login";

    public static void Request(int channel)
    {
        if (Online.Active == false || channel < 1 || channel > 6)
        {
            return;
        }
        if (channel == GameSession.Channel)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("SESSION_CHANNEL_SAME"));
            return;
        }
        Online.Send(new ChannelSwitchMsg { Channel = channel });
        LoadingOverlay.ShowWaiting();
    }

    public static void Remember(int channel)
    {
        GameSession.Channel = channel;
        var config = new ConfigFile();
        // Loading first keeps the file's other settings when Save rewrites it.
        config.Load(SettingsPath);
        config.SetValue(Section, "channel", channel);
        config.Save(SettingsPath);
    }
}
