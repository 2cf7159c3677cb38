/*
 * Plays the ghost's music with the m and n keys and checks the track, the resume point, the volume
 * and the stop once the player is alive. It also checks that typing or an open menu blocks the
 * keys.
 */
using Xunit;

namespace PoltergeistPlus.Tests;

public class MusicTests : Scene
{
    /// <summary>
    /// The music is on the second AudioSource of the ghost's audio object.
    /// </summary>
    private static UnityEngine.AudioSource Music => GhostAudio.Instance.GetComponents<UnityEngine.AudioSource>()[1];

    private static string Playing() => Music.isPlaying ? Music.clip.name : null;

    private static void PressAndLoad(string key)
    {
        Press(key);
        Frames(1); // the track loads
    }

    [Fact]
    public void MusicKeysPlaySwitchWrapPauseAndResume()
    {
        PressAndLoad("m");
        Assert.Equal("music1", Playing());
        PressAndLoad("n");
        Assert.Equal("music2", Playing());
        // With two tracks, a second switch wraps from music2 back to music1.
        PressAndLoad("n");
        Assert.Equal("music1", Playing());

        Music.time = 0.5f;
        Press("m");
        Assert.Null(Playing());
        Press("m");
        Assert.Equal("music1", Playing());
        Assert.Equal(0.5f, Music.time); // resumed where it was

        Cfg.MusicVolume.Value = 0.2f;
        Frames(15);
        Assert.Equal(0.2f, Music.volume);

        Me.isPlayerDead = false; // alive again
        Frames(1);
        Assert.Null(Playing());
    }

    [Fact]
    public void KeysDoNothingWhileTypingOrInTheMenu()
    {
        Me.isTypingChat = true;
        Press("m");
        Me.isTypingChat = false;
        Me.quickMenuManager.isMenuOpen = true;
        Press("m");
        Assert.Null(Playing());
    }
}
