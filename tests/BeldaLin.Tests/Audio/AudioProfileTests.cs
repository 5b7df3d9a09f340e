using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Audio;
using BeldaLin.Tests.Fakes;
using BeldaLin.Tests.GameMode;
using Xunit;

namespace BeldaLin.Tests.Audio;

public class AudioProfileTests
{
    private static readonly AudioRole[] Roles = { AudioRole.Console, AudioRole.Multimedia, AudioRole.Communications };

    [Fact]
    public void The_gaming_audio_profile_is_applied_with_Game_Mode_and_put_back_when_it_ends()
    {
        using var rig = new Rig();
        var defaults = new FakeAudioDefaults();
        defaults.Endpoints[AudioFlow.Render].AddRange(new AudioEndpoint[] { new("speakers", "Speakers"), new("headset", "Headset") });
        // Sets all three roles at once, since the asserts check every role.
        void Default(string id) { foreach (var role in Roles) defaults.Defaults[(AudioFlow.Render, role)] = id; }
        var levels = new FakeAudioLevels { Levels = { ["speakers"] = new(0.5f, false), ["headset"] = new(0.3f, true) } };
        // The popup saves the headset setup, louder, as the gaming profile.
        var popupStore = new AudioProfileStore(rig.Store);
        Default("headset");
        // Captured while the headset is default, so the profile names the headset; the level is
        // then overridden from 0.3 muted to 0.8 unmuted.
        var gaming = AudioProfileStore.CaptureCurrent("Gaming", defaults, levels);
        gaming.MasterVolume = 0.8f;
        gaming.Muted = false;
        Assert.True(popupStore.Add(gaming));
        popupStore.SetGamingProfile(gaming.Id);
        // The speakers go back as default, so TurnOn has a real switch to make.
        Default("speakers");
        // Built as AppServices builds it: its own store over the same app data.
        var profiles = new AudioProfileStore(rig.Store);
        rig.Engine.ConfigureAudio(defaults, levels, () => profiles.GetGamingProfile()!);

        Assert.True(rig.Engine.TurnOn(Rig.Config()).Success);
        Assert.All(Roles, role => Assert.Equal("headset", defaults.Defaults[(AudioFlow.Render, role)]));
        Assert.Equal(new AudioLevel(0.8f, false), levels.Levels["headset"]);

        // TurnOff must bring back both the speakers as default and the headset's own 0.3 muted
        // level.
        Assert.True(rig.Engine.TurnOff().Success);
        Assert.All(Roles, role => Assert.Equal("speakers", defaults.Defaults[(AudioFlow.Render, role)]));
        Assert.Equal(new AudioLevel(0.3f, true), levels.Levels["headset"]);
    }
}
