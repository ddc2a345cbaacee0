/*
 * Plays one looping clip on a 2D AudioSource added to the host on first use and fades its volume
 * toward on or off. Play sets the clip and Want; each Tick steps Fade, scales it by track and
 * master music volume, follows the game's music mixer group, and stops the source once fully faded
 * out.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace TALTATO.TotemOfSongs;

/// <summary>
/// One music voice with its own AudioSource, so two selections can fade
/// past each other.
/// </summary>
internal class Channel
{
	public AudioSource Src;
	public OstCatalog.Track Track;
	public float Fade;
	public bool Want;

	public bool Playing { get { return Src != null && Src.isPlaying; } }

	public void Play(GameObject host, OstCatalog.Track track, AudioClip clip)
	{
		if (Src == null)
		{
			Src = host.AddComponent(typeof(AudioSource)) as AudioSource;
			Src.playOnAwake = false;
			Src.loop = true;
			Src.spatialBlend = 0f;
			Src.priority = 0;
		}
		// Reselecting the clip that is already playing keeps its current Fade, so a fading-out
		// voice ramps back up instead of restarting from silence.
		if (!Src.isPlaying || Src.clip != clip)
		{
			Src.clip = clip;
			Fade = 0f;
			Src.volume = 0f;
			Src.Play();
		}
		Track = track;
		Want = true;
	}

	/// <summary>Ramp toward the wanted state and follow the music bus.</summary>
	public void Tick(MusicMan mm, float fadeIn, float fadeOut)
	{
		if (Src == null)
			return;
		float time = Want ? fadeIn : fadeOut;
		Fade = Mathf.MoveTowards(Fade, Want ? 1f : 0f,
			time <= 0f ? 1f : Time.deltaTime / time);
		Src.volume = Fade * (Track != null ? Track.Volume : 1f) * Refl.MasterMusicVolume();

		var bus = Refl.MusicSource(mm);
		if (bus != null && Src.outputAudioMixerGroup != bus.outputAudioMixerGroup)
			Src.outputAudioMixerGroup = bus.outputAudioMixerGroup;

		if (!Want && Fade <= 0f && Src.isPlaying)
			Src.Stop();
	}

	public void StopNow()
	{
		Want = false;
		Fade = 0f;
		if (Src != null)
			Src.Stop();
	}
}
