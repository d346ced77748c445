using System.Collections.Generic;
using Godot;

/// <summary>
/// Klangeffekte und Musik. Ohne Spielabhängigkeiten, damit Menü und Spiel
/// dieselbe Stelle nutzen.
/// </summary>
public static partial class Sfx
{
	public const string Hit = "hit";
	public const string Swing = "swing";
	public const string Shot = "shot";
	public const string Boom = "boom";
	public const string Hurt = "hurt";
	public const string Death = "death";
	public const string Cast = "cast";
	public const string LevelUp = "levelup";
	public const string Boost = "boost";
	public const string Quest = "quest";
	public const string UpgradeOk = "upgrade_ok";
	public const string UpgradeFail = "upgrade_fail";
	public const string Pickup = "pickup";
	public const string Coin = "coin";
	public const string Potion = "potion";
	public const string Click = "click";

	const string Folder = "res://assets/audio/";

	/// <summary>Pfad zur Hintergrundmusik. Eigene Datei unter assets/audio ablegen.</summary>
	const string DefaultMusic = "res://assets/audio/music_ambient.wav";
	/// <summary>Sekunden Ein-/Ausblenden beim Wechsel.</summary>
	public const float MusicFade = 1f;

	/// <summary>Titel der ersten Karte.</summary>
	public const string MusicMap1 = "res://assets/music/map1.mp3";
	public const string MusicMenu = "res://assets/audio/menu.mp3";

	static AudioHost _host;

	/// <summary>Welche Musik gerade gewünscht ist – unabhängig davon, ob sie spielt.</summary>
	public static string CurrentMusic => _host != null && GodotObject.IsInstanceValid(_host) ? _host.WantedMusic : null;

	public static void Play(string name, float volume = 1f, float pitchSpread = 0.06f)
	{
		Host()?.PlayEffect(name, volume, pitchSpread);
	}

	public static void PlayMusic(string path = null)
	{
		Host()?.PlayMusic(path ?? DefaultMusic);
	}

	/// <summary>Startseiten- und Geschichten-Musik.</summary>
	public static void PlayMenuMusic()
	{
		Host()?.PlayMusic(MusicMenu);
	}

	public static void StopMusic()
	{
		Host()?.StopMusic();
	}

	/// <summary>
	/// Lazily creates the audio node on first use; returns null until a SceneTree exists, so every
	/// caller tolerates a missing host.
	/// </summary>
	static AudioHost Host()
	{
		if (_host != null && GodotObject.IsInstanceValid(_host)) return _host;
		var tree = Engine.GetMainLoop() as SceneTree;
		if (tree == null) return null;
		AudioSettings.Load();
		_host = new AudioHost { Name = nameof(AudioHost) };
		// Added deferred because this can run during tree setup; until it enters the tree, effects
		// are dropped and music is only remembered.
		tree.Root.CallDeferred(Node.MethodName.AddChild, _host);
		return _host;
	}

	/// <summary>
	/// Trägt den Player-Pool für Effekte und zwei Musikkanäle; geladene Effekte
	/// werden zwischengespeichert.
	/// </summary>
	partial class AudioHost : Node
	{
		const int PoolSize = 12;

		readonly List<AudioStreamPlayer> _pool = new();
		readonly Dictionary<string, AudioStream> _cache = new();
		readonly RandomNumberGenerator _rng = new();

		// Zwei Kanäle: der alte wird ausgeblendet, während der neue eingeblendet wird.
		// So bleibt der Wechsel sanft.
		AudioStreamPlayer _music, _old;
		Tween _fadeIn, _fadeOut;
		public string WantedMusic { get; private set; }
		int _next;

		public AudioHost()
		{
			// Keeps pool and music tweens running while the tree is paused.
			ProcessMode = ProcessModeEnum.Always;
			// Auch die Pausenmenüs klicken – also läuft der Pool während der Pause weiter.
			for (int i = 0; i < PoolSize; i++)
			{
				var player = new AudioStreamPlayer { Bus = "SFX" };
				AddChild(player, false, InternalMode.Disabled);
				_pool.Add(player);
			}
			_music = new AudioStreamPlayer { Bus = "Music" };
			_old = new AudioStreamPlayer { Bus = "Music" };
			AddChild(_music, false, InternalMode.Disabled);
			AddChild(_old, false, InternalMode.Disabled);
		}

		public override void _Ready()
		{
			// Starts music that was requested before the node entered the tree, since PlayMusic
			// only records the wish while outside it.
			if (WantedMusic != null) PlayMusic(WantedMusic);
		}

		public void PlayEffect(string name, float volume, float pitchSpread)
		{
			// Außerhalb des Baums wird nichts abgespielt.
			AudioStream stream = IsInsideTree() ? Load(name) : null;
			if (stream == null) return;
			// Round-robin over twelve players: a thirteenth rapid effect cuts off the oldest one
			// still sounding.
			AudioStreamPlayer player = _pool[_next];
			_next = (_next + 1) % _pool.Count;
			player.Stream = stream;
			// Near-zero volume maps to -80 dB because LinearToDb of 0 is negative infinity.
			player.VolumeDb = volume <= 0.001f ? -80f : Godot.Mathf.LinearToDb(volume);
			// With the default spread 0.06 the pitch lands between 0.94 and 1.06, so repeated hits
			// don't sound identical.
			player.PitchScale = 1f + _rng.RandfRange(-pitchSpread, pitchSpread);
			player.Play();
		}

		public void PlayMusic(string path)
		{
			// Unknown paths fall back to the default track, so WantedMusic never holds a missing
			// resource.
			if (!ResourceLoader.Exists(path))
			{
				path = DefaultMusic;
			}
			// Requesting the track already playing does nothing, so repeated calls don't restart
			// it.
			bool same = WantedMusic == path && _music.Playing;
			// Außerhalb des Baums kann noch nichts spielen.
			// Wir merken uns aber trotzdem, was gewünscht ist, damit _Ready() es
			// nachreichen kann.
			WantedMusic = path;
			if (!IsInsideTree() || same) return;
			var stream = GD.Load<AudioStream>(path);
			if (stream is AudioStreamWav wav)
			{
				wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
				wav.LoopBegin = 0;
				// LoopEnd is in frames; two bytes per frame only holds for 16-bit mono data, e.g.
				// 88200 bytes give 44100 frames.
				wav.LoopEnd = wav.Data.Length / 2;   // 16 Bit mono
			}
			else if (stream is AudioStreamMP3 mp3)
			{
				mp3.Loop = true;
			}
			FadeOutCurrent();
			_music.Stream = stream;
			// Starts silent and fades up to 0 dB over MusicFade seconds.
			_music.VolumeDb = -80f;
			_music.Play();
			_fadeIn?.Kill();
			_fadeIn = CreateTween();
			_fadeIn.TweenProperty(_music, "volume_db", 0f, MusicFade);
			GD.Print($"[Sfx] Musik startet: {path} (Einblenden {MusicFade} s)");
		}

		public void StopMusic()
		{
			WantedMusic = null;
			if (IsInsideTree()) FadeOutCurrent();
		}

		void FadeOutCurrent()
		{
			_fadeIn?.Kill();
			if (!_music.Playing) return;
			// Eine schon laufende Ausblendung sofort beenden, sonst dröhnen bei
			// schnellem Raumwechsel mehrere Spuren durcheinander.
			_fadeOut?.Kill();
			_old.Stop();
			(_old, _music) = (_music, _old);
			// Captured in a local because later swaps reassign _old before the callback fires.
			var fading = _old;
			_fadeOut = CreateTween();
			_fadeOut.TweenProperty(fading, "volume_db", -80f, MusicFade);
			_fadeOut.TweenCallback(Callable.From(() => { fading.Stop(); GD.Print("[Sfx] Musik ausgeblendet"); }));
		}

		AudioStream Load(string name)
		{
			if (!_cache.TryGetValue(name, out var stream))
			{
				// Effect names map to Folder + name + ".wav"; a failed load is cached too, so it
				// is not retried.
				stream = GD.Load<AudioStream>(Folder + name + ".wav");
				_cache[name] = stream;
			}
			return stream;
		}

	}
}
